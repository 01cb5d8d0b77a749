using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;
using Libraries;
using GraphComponent.Helpers;
using Libraries.Drawing;
using Libraries.Globalization;
using Libraries.MenuBuilderLib;
using Libraries.Serialization;
using Libraries.Signals;
using Libraries.Themes;
using GraphComponent.Graph;
using GraphComponent.Graph.Headers;
using GraphComponent.Graph.SightPoint;

namespace GraphComponent
{
	public class GraphControl : UserControl
	{
		#region Export
		/// <summary>
		/// Payload for the colour, visibility and active-graph events; OnActiveGraphChanged sends a
		/// null Graph with index -1 when no graph is active.
		/// </summary>
		public class GraphChangedEventArgs : EventArgs
		{
			public readonly SimpleGraph Graph;
			public readonly int GraphIndex;
			public GraphChangedEventArgs(SimpleGraph graph, int graphIndex)
			{
				Graph = graph;
				GraphIndex = graphIndex;
			}
		}
		/// <summary>
		/// Set while _GraphControl_Paint runs, so that a graph-panel paint triggered by the panel
		/// refreshes inside it only copies the buffer instead of asking for another full paint.
		/// </summary>
		private bool _painting;
		/// <summary>
		/// Size.Empty makes the save-as picture use the split container's client size instead.
		/// </summary>
		private Size _exportImageSize = Size.Empty;
		private string _exportFileName;
		/// <summary>
		/// Becomes true once ExportFileName gets a new value; after that _ApplyResources stops
		/// replacing the name with the translated default when the culture changes.
		/// </summary>
		private bool _exportFileNameChanged;

		private GraphControlImpl _impl;
		private AsyncGUIDispatcher _asyncDispatcher;
		/// <summary>
		/// Dirty flags read by the paint handler: the X-axis flag makes it rebuild the X label
		/// cache, the graph-panel flag makes it clear and rebuild the graph point caches. Both
		/// start true, so the first paint builds everything.
		/// </summary>
		private volatile bool _dataChanged_xAxisPanel = true;
		private volatile bool _dataChanged_graphPanel = true;
		/// <summary>
		/// Set when new data has been announced but not yet drawn; the deferred timer or a _Redraw
		/// with data update clears it. DataChanged ignores further notices while it is set, so a
		/// burst of notices leads to one update.
		/// </summary>
		private volatile bool _dataChanged_Deferred;
		/// <summary>
		/// Themes shared by all instances and created on first use; DefaultTheme and
		/// DefaultPrintTheme describe how each falls back on the other.
		/// </summary>
		private static Theme _DefaultTheme;
		private static Theme _DefaultPrintTheme;
		private static LocalizSentence localiz_ImageCodecNotFound;

		/// <summary>
		/// True once a captured gesture on the graph panel has moved more than 5 pixels from the
		/// press point, or started on a measure-tool cursor or the sight line; MouseUp uses it to
		/// tell clicks from drags.
		/// </summary>
		private bool _mouseDrag;
		/// <summary>
		/// Measure tool and cursor value found under the pointer on the last hover; NaN means no
		/// cursor is near. Both are kept while a button is held, so a drag moves the cursor that
		/// was hovered at press time.
		/// </summary>
		private AxisMeasureTool _xMeasTool;
		private double _xMeasToolCursor = Double.NaN;
		private string _toolTipText;
		private bool _mouseHoverSight;
		private Marker _mouseHoverMarker;
		/// <summary>
		/// Hit details of the hovered static marker (its screen point and text rectangle), filled
		/// by FindMarker and used to pick a new anchor while the marker is dragged.
		/// </summary>
		private MarkerViewInfo _markerInfo;
		/// <summary>
		/// Graph point nearest to the pointer, shown as a dot with a tooltip; a left click turns it
		/// into a static marker. It is set to null whenever its graph is removed or hidden.
		/// </summary>
		private MarkerPosInfo _markerPos;
		/// <summary>
		/// Side in pixels of the square invalidated around the cursor dot.
		/// </summary>
		private const int _toolTipMarkerSize = 9;
		/// <summary>
		/// Screen position of the cursor dot; (-1, -1) means no dot, and _InvalidateMarkerArea then
		/// does nothing.
		/// </summary>
		private Point _toolTipMarkerPoint = new Point(-1, -1);
		/// <summary>
		/// Rubber-band rectangle drawn over the graph during a right-button drag; empty when no
		/// selection is in progress.
		/// </summary>
		private Rectangle _selection = Rectangle.Empty;
		/// <summary>
		/// Last pointer position seen by any panel's MouseMove; a repeated event at the same point
		/// is dropped. _UpdateMarkerToolTip sets X to -1 so the next move is always processed.
		/// </summary>
		private Point _lastMouseLocation = new Point(-1, -1);
		/// <summary>
		/// Press point of the current gesture; pan handlers move it to the pointer after each step,
		/// so each move scrolls only by the distance since the previous move.
		/// </summary>
		private Point _mouseDown = new Point(-1, -1);
		/// <summary>
		/// Which button started the captured gesture; shared by the graph, X-axis and Y-axes panels
		/// and cleared when capture ends.
		/// </summary>
		private bool _LButton;
		private bool _RButton;
		/// <summary>
		/// True while a GraphPanelMouseDown subscriber has claimed the gesture; later moves and the
		/// release then go to the external handlers instead of the built-in behaviour.
		/// </summary>
		private bool _ExternalMouseEventHandler;
		/// <summary>
		/// Separators placed around the measure-tool buttons when the first tool is inserted; later
		/// tool buttons go in before the second separator.
		/// </summary>
		private readonly ToolStripSeparator _xMeasToolsSeparator1 = new ToolStripSeparator();
		private readonly ToolStripSeparator _xMeasToolsSeparator2 = new ToolStripSeparator();
		/// <summary>
		/// Image-change subscriptions for the items of the open graphs menu; disposed and cleared
		/// when the menu closes.
		/// </summary>
		private readonly List<ImageChangedProxy> _graphMenuImageChangesProc = new List<ImageChangedProxy>();
		/// <summary>
		/// Page settings shared by page setup and printing; the constructor sets landscape and Load
		/// hands them to the print document.
		/// </summary>
		private PageSettings _pageSettings = new PageSettings();
		/// <summary>
		/// Filters in creation order; each filter's Index equals its position in this list and is
		/// renumbered after a removal.
		/// </summary>
		private readonly List<GraphFilter> _filters = new List<GraphFilter>();
		private bool _allowUserManipulateFilters = true;

		/// <summary>
		/// Get or set default file name for graphics export.
		/// </summary>
		[Category("Graph Export"), Description("Default file name for graphics export.")]
		public string ExportFileName
		{
			get { return _exportFileName; }
			set
			{
				// Assigning the same name again does not mark it as chosen by the user.
				if( _exportFileName == value )
					return;
				_exportFileNameChanged = true;
				_exportFileName = value;
			}
		}
		/// <summary>
		/// Get or set image size for graph export. If this value is Size.Empty then screen size is used instead.
		/// </summary>
		[Category("Graph Export"), Description("Get or set image size for graph export. If this value is Size.Empty then screen size is used instead.")]
		public Size ExportImageSize
		{
			get { return _exportImageSize; }
			set { _exportImageSize = value; }
		}
		#endregion

		/// <summary>
		/// The call order matters: translated strings must exist before _ApplyResources reads them,
		/// the dispatcher before anything posts to it, _impl before the scroll bars attach to it,
		/// and InitializeComponent must create the panels before their draw type is set and the
		/// scrollers are attached.
		/// </summary>
		public GraphControl()
		{
			_InitializeLocalizations();
			CreateAsyncDispatcher();
			// With these styles the control paints everything itself and the background is not
			// erased separately.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
			UpdateStyles();
			InitializeImplementation();
			InitializeComponent();
			InitializeXAxisScroll();
			InitializeYAxesScroll();
			_graphPanel.DrawType = _drawType;
			_xAxisPanel.DrawType = _drawType;
			_yAxesPanel.DrawType = _drawType;
			_yHeadPanel.DrawType = _drawType;
			_ApplyResources();
			// Menus and buttons are translated again on every culture change; Dispose removes this
			// subscription.
			LocalizationMan.OnCultureChanged += _ApplyResources;
			_pageSettings.Landscape = true;
		}
		/// <summary>
		/// Event-handler form, hooked to header visibility and view-type changes and to each
		/// measure tool's CollapsedChanged.
		/// </summary>
		private void UpdateLayout(object sender, EventArgs e)
		{
			UpdateLayout();
		}
		/// <summary>
		/// Rebuilds the rows of the right-hand table to match what is shown: the header row on top
		/// when visible, then each expanded measure tool, then the graph row that takes all
		/// remaining height, the X-axis row and, when visible, the X scroller. The header and tool
		/// heights are summed into row 0 of the left-hand table, so the Y axes start at the same
		/// height as the graph panel. Layout stays suspended for the whole rebuild.
		/// </summary>
		public void UpdateLayout()
		{
			SuspendLayout();
			_yTableLayoutPanel.SuspendLayout();
			_gxTableLayoutPanel.SuspendLayout();

			// The left-hand spacer is reset here; the header and tool steps below add their
			// heights back.
			_yTableLayoutPanel.RowStyles[0].Height = 0.0f;

			// GetRow returns -1 for a control that is not in the table; that is how each row is
			// found present or missing.
			var headerRow = _gxTableLayoutPanel.GetRow(_impl.Header.Panel);
			if( !_impl.Header.Visible )
			{
				if( headerRow >= 0 )
				{
					RemoveTableLayoutPanelRow(_gxTableLayoutPanel, headerRow);
				}
			}
			else
			{
				if( headerRow < 0 )
				{
					// The header always becomes row 0, pushing every other row down.
					InsertTableLayoutPanelRow(_gxTableLayoutPanel, 0);
					_gxTableLayoutPanel.Controls.Add(_impl.Header.Panel, 0, 0);
				}
				// The header height comes from font metrics in its own draw buffer.
				int height = _impl.Header.GetHeight(_impl.Header.Panel.DrawBuffer);
				_gxTableLayoutPanel.RowStyles[0] = new RowStyle(SizeType.Absolute, height);
				_yTableLayoutPanel.RowStyles[0].Height += height;
			}

			var measuretools = _impl.XAxis.MeasTools;
			// Tools are walked from last to first, so when a hidden tool is added back, the tools
			// after it are already placed and its row can go directly above them.
			for( int i = measuretools.Count; i-- > 0; )
			{
				var toolrow = _gxTableLayoutPanel.GetRow(measuretools[i].Panel);
				if( measuretools[i].Collapsed )
				{
					if( toolrow >= 0 )
						RemoveTableLayoutPanelRow(_gxTableLayoutPanel, toolrow);
					continue;
				}
				if( toolrow < 0 )
				{
					// Takes the row of the nearest later tool that is in the table; if there is
					// none, the new row goes above the graph panel. Example: tools A, B, C with
					// only A and C shown; re-showing B inserts at C's row, C moves down, and the
					// order stays A, B, C.
					for( int j = i + 1; j < measuretools.Count; j++ )
					{
						toolrow = _gxTableLayoutPanel.GetRow(measuretools[j].Panel);
						if( toolrow >= 0 ) break;
					}
					if( toolrow < 0 )
						toolrow = _gxTableLayoutPanel.GetRow(_graphPanel);
					InsertTableLayoutPanelRow(_gxTableLayoutPanel, toolrow);
					_gxTableLayoutPanel.Controls.Add(measuretools[i].Panel, 0, toolrow);
				}
				int height = measuretools[i].GetHeight(measuretools[i].Panel.DrawBuffer);
				// Each expanded tool row gets a fixed pixel height.
				_gxTableLayoutPanel.RowStyles[toolrow] = new RowStyle(SizeType.Absolute, height);
				_yTableLayoutPanel.RowStyles[0].Height += height;
			}

			int graphRow = _gxTableLayoutPanel.GetRow(_graphPanel);
			// The graph row is the only percentage row, so it takes every pixel the fixed rows
			// leave free.
			_gxTableLayoutPanel.RowStyles[graphRow] = new RowStyle(SizeType.Percent, 100F);

			int xaxisRow = _gxTableLayoutPanel.GetRow(_xAxisPanel);

			// The X-axis height follows its label layout in the X-axis buffer; this row is only
			// resized, never added or removed.
			if( xaxisRow >= 0 )
			{
				int height = _impl.GetXAxisHeight(_xAxisPanel.DrawBuffer);
				_gxTableLayoutPanel.RowStyles[xaxisRow] = new RowStyle(SizeType.Absolute, height);
			}

			int scrollRow = _gxTableLayoutPanel.GetRow(_xAxisScroll);
			if( !_xAxisScroll.Visible )
			{
				if( scrollRow >= 0 )
				{
					RemoveTableLayoutPanelRow(_gxTableLayoutPanel, scrollRow);
				}
			}
			else
			{
				if( scrollRow < 0 )
				{
					// Inserting at RowCount appends the scroller as a new last row.
					scrollRow = _gxTableLayoutPanel.RowCount;
					InsertTableLayoutPanelRow(_gxTableLayoutPanel, scrollRow);
					_gxTableLayoutPanel.Controls.Add(_xAxisScroll, 0, scrollRow);
				}
				_gxTableLayoutPanel.RowStyles[scrollRow] = new RowStyle(SizeType.Absolute, _xAxisScroll.Height);
			}

			int yScrollRow = _yTableLayoutPanel.GetRow(_yAxesScroll);
			if( !_yAxesScroll.Visible )
			{
				if( yScrollRow >= 0 )
				{
					RemoveTableLayoutPanelRow(_yTableLayoutPanel, yScrollRow);
				}
			}
			else
			{
				if( yScrollRow < 0 )
				{
					yScrollRow = _yTableLayoutPanel.RowCount;
					InsertTableLayoutPanelRow(_yTableLayoutPanel, yScrollRow);
					_yTableLayoutPanel.Controls.Add(_yAxesScroll, 0, yScrollRow);
				}
				_yTableLayoutPanel.RowStyles[yScrollRow] = new RowStyle(SizeType.Absolute, _yAxesScroll.Height);
			}

			// Layout changes usually follow graph or tool changes, so the toolstrip states are
			// refreshed here as well.
			_UpdateToolStripState();

			_gxTableLayoutPanel.ResumeLayout();
			_yTableLayoutPanel.ResumeLayout();
			ResumeLayout();
		}
		/// <summary>
		/// Opens an empty auto-size row at rowIndex and moves every control at or below it down one
		/// row. An index out of range is clamped: -3 becomes 0, and an index past the end becomes
		/// RowCount, which appends.
		/// </summary>
		private static void InsertTableLayoutPanelRow(TableLayoutPanel tableLayoutPanel, int rowIndex)
		{
			if( rowIndex < 0 || rowIndex > tableLayoutPanel.RowCount )
				rowIndex = Math.Min(Math.Max(rowIndex, 0), tableLayoutPanel.RowCount);
			// RowCount grows before the style is inserted, so the style list and the row count
			// stay in step.
			tableLayoutPanel.RowCount++;
			tableLayoutPanel.RowStyles.Insert(rowIndex, new RowStyle(SizeType.AutoSize));
			foreach( Control control in tableLayoutPanel.Controls )
			{
				int row = tableLayoutPanel.GetRow(control);
				if( row >= rowIndex )
					tableLayoutPanel.SetRow(control, row + 1);
			}
		}
		/// <summary>
		/// Removes a row, takes the controls in it out of the table and moves later controls up one
		/// row. The controls are collected first and removed after the loop, so Controls is not
		/// changed while it is being enumerated. An index outside the table does nothing.
		/// </summary>
		private static void RemoveTableLayoutPanelRow(TableLayoutPanel tableLayoutPanel, int rowIndex)
		{
			if( rowIndex < 0 || rowIndex >= tableLayoutPanel.RowCount )
				return;
			List<Control> ctrls = new List<Control>();
			foreach( Control ctrl in tableLayoutPanel.Controls )
			{
				int row = tableLayoutPanel.GetRow(ctrl);
				if( row == rowIndex )
				{
					// The control is detached from its row before it leaves the table.
					tableLayoutPanel.SetRow(ctrl, -1);
					ctrls.Add(ctrl);
				}
				if( row > rowIndex )
					tableLayoutPanel.SetRow(ctrl, row - 1);
			}
			foreach( Control ctrl in ctrls )
			{
				tableLayoutPanel.Controls.Remove(ctrl);
			}
			tableLayoutPanel.RowStyles.RemoveAt(rowIndex);
			tableLayoutPanel.RowCount--;
		}
		/// <summary>
		/// Runs once the control is loaded: gives _impl the graph area size, builds the table rows
		/// and the Y split, hooks printing, and only then starts the deferred-update timer, so
		/// timed redraws begin once the control is ready.
		/// </summary>
		private void _GraphControl_Load(object sender, EventArgs e)
		{
			_impl.GraphSize = _graphPanel.ClientSize;
			UpdateLayout();
			_yAxes_Arrange();
			_printDocument.DefaultPageSettings = _pageSettings;
			_printDocument.PrintPage += _printDocument_PrintPage;
			_tmrDeferredUpdate.Start();
		}
		/// <summary>
		/// Keyboard navigation: arrows scroll by 10 pixels, or by half the graph panel with Ctrl; +
		/// and - zoom by 2 or 1/2 around the panel centre; Home and End go to the ends of the X
		/// range; * fits the view; / splits the Y axes. Keys not listed return early without
		/// refreshing the cursor tooltip.
		/// </summary>
		private void _GraphControl_KeyDown(object sender, KeyEventArgs e)
		{
			if( Disposing || IsDisposed )
				return;

			// The centre of the graph panel is the fixed point for keyboard zoom.
			var clientCenter = new Point((_graphPanel.ClientRectangle.Left + _graphPanel.ClientRectangle.Right) / 2,
				(_graphPanel.ClientRectangle.Top + _graphPanel.ClientRectangle.Bottom) / 2);
			switch( e.KeyCode )
			{
				case Keys.Left:
					ScrollByX(e.Control ? -_graphPanel.ClientSize.Width / 2 : -10);
					break;
				case Keys.Right:
					ScrollByX(e.Control ? _graphPanel.ClientSize.Width / 2 : 10);
					break;
				case Keys.Up:
					ScrollByY(e.Control ? -_graphPanel.ClientSize.Height / 2 : -10);
					break;
				case Keys.Down:
					ScrollByY(e.Control ? _graphPanel.ClientSize.Height / 2 : 10);
					break;
				case Keys.Add:
					// Shift limits zoom to Y and Ctrl limits it to X; with neither, both axes
					// zoom, and with both held nothing zooms.
					if( !e.Shift )
						ApplyXZoom(2, clientCenter.X);
					if( !e.Control )
						ApplyYZoom(2, clientCenter.Y);
					break;
				case Keys.Subtract:
					if( !e.Shift )
						ApplyXZoom(1d / 2, clientCenter.X);
					if( !e.Control )
						ApplyYZoom(1d / 2, clientCenter.Y);
					break;
				case Keys.Home:
					_xAxisScroll.DoScrollHome();
					break;
				case Keys.End:
					// Plain End scrolls to the end of the data; Ctrl+End resets the X view to the
					// tracker's range and scrolls to the end.
					if( e.Modifiers == Keys.None )
						_xAxisScroll.DoScrollEnd();
					else if( e.Modifiers == Keys.Control )
						_xAxis_RestoreTracking();
					break;
				case Keys.Multiply:
					// Plain * fits both axes, Ctrl+* only X, Shift+* only Y; Ctrl+Shift+* does
					// nothing.
					if( !e.Control && !e.Shift )
						FitToWindow();
					else if( e.Control && !e.Shift )
						FitToWindowX();
					else if( !e.Control && e.Shift )
						FitToWindowY();
					break;
				case Keys.Divide:
					// Plain / splits the Y axes; Shift+/ fits every axis to its own data.
					if( !e.Shift && !e.Control )
						SplitYAxes();
					else if( e.Shift && !e.Control )
						FitToWindowY(null, -1);
					break;
				default:
					return;
			}
			// Scrolling or zooming moved the data under a pointer that did not move, so the cursor
			// dot and tooltip are worked out again.
			_UpdateMarkerToolTip();
		}
		/// <summary>
		/// Wheel zoom, routed by the panel under the pointer and the modifier keys. The factor
		/// grows with wheel travel: one notch of 120 gives 1 + 120/1200 = 1.1 (zoom in), and -120
		/// gives 1/1.1, about 0.91, so one notch in and one notch out cancel.
		/// </summary>
		private void _GraphControl_MouseWheel(object sender, MouseEventArgs e)
		{
			if( e.Delta == 0 )
				return;
			// The wheel event arrives at the control, so the pointer is read in screen coordinates
			// and mapped into each panel in turn.
			Point mousePosition = Cursor.Position;
			double zoomValue = 1 + Math.Abs(e.Delta) / 1200d;
			if( e.Delta < 0 )
				zoomValue = 1 / zoomValue;
			bool res = false;

			Point positionYReal = _yAxesPanel.PointToClient(mousePosition);
			// Only the part of the Y-axes strip beside the graph counts; the part below the graph
			// height is ignored here.
			if( _yAxesPanel.ClientRectangle.Contains(positionYReal) && positionYReal.Y < _graphPanel.Height )
			{
				// Without modifiers only the axis under the pointer zooms; with Shift all visible
				// Y axes zoom together.
				if( Keys.None == ModifierKeys )
				{
					Axis axis;
					if( TryFindYAxis(positionYReal.X, out axis) )
						ApplyYZoom(zoomValue, positionYReal.Y, axis);
				}
				else if( Keys.Shift == ModifierKeys )
				{
					ApplyYZoom(zoomValue, positionYReal.Y);
				}
				// The wheel counts as handled over the Y-axes strip even when no axis was found
				// there.
				res = true;
			}

			Point positionGReal = _graphPanel.PointToClient(mousePosition);
			if( _graphPanel.ClientRectangle.Contains(positionGReal) )
			{
				// Over the graph itself: no modifier zooms both directions, Ctrl only X, Shift
				// only Y.
				if( Keys.None == ModifierKeys || Keys.Control == ModifierKeys )
				{
					ApplyXZoom(zoomValue, positionGReal.X);
					res = true;
				}
				if( Keys.None == ModifierKeys || Keys.Shift == ModifierKeys )
				{
					ApplyYZoom(zoomValue, positionGReal.Y);
					res = true;
				}
			}
			// With no modifier or Ctrl, the X-axis panel, or else the first expanded measure-tool
			// panel under the pointer, zooms X.
			if( Keys.None == ModifierKeys || Keys.Control == ModifierKeys )
			{
				Point positionXReal = _xAxisPanel.PointToClient(mousePosition);
				if( _xAxisPanel.ClientRectangle.Contains(positionXReal) )
				{
					ApplyXZoom(zoomValue, positionXReal.X);
					res = true;
				}
				else
					foreach( AxisMeasureTool tool in _impl.XAxis.MeasTools )
					{
						if( tool.Collapsed )
							continue;
						positionXReal = tool.Panel.PointToClient(mousePosition);
						if( tool.Panel.ClientRectangle.Contains(positionXReal) )
						{
							ApplyXZoom(zoomValue, positionXReal.X);
							res = true;
							break;
						}
					}

			}
			if( res )
				_UpdateMarkerToolTip();
		}
		/// <summary>
		/// Left empty so no background is painted before the buffered panels draw over it.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}
		/// <summary>
		/// Refreshes the X label cache and the point caches of the visible graphs for the current X
		/// view, clearing the caches first when the force flags are set. The rebuild itself is
		/// queued on the shared FileMapperCache updater under this control, with a timeout and a
		/// callback for when it runs out, and works on a clone of the X axis so it reads a fixed
		/// view while input keeps changing the live one. The result of queuing is returned to the
		/// caller.
		/// </summary>
		private bool _UpdateSignalPointsCache(GraphControlImpl impl, bool forceCacheUpdate, bool forceXAxisLabelUpdate,
			TimeSpan timeout, MethodInvoker onTimeout)
		{
			// The scale must be current before the axis is cloned.
			impl.XAxis.UpdateScale();
			// The visible graphs are taken now, so a graph shown after this call waits for the
			// next update.
			var graphs = impl.Graphs.VisibleItems;
			if( forceCacheUpdate )
			{
				foreach( GraphWrapper graph in graphs )
				{
					graph.Plotter.ClearCachePoints();
				}
			}
			if( forceXAxisLabelUpdate )
				impl.ClearXLabelCache();

			// The queued work disposes this clone when it finishes or is aborted.
			Axis xAxisClone = (Axis)impl.XAxis.Clone(false);

			return FileMapperCache.Inst._SeparateUpdater.AddOperation(this,
				abortflag =>
				{
					// Collects finish actions from the label and graph updates and runs either
					// their abort path or their finalize path once, after all updates.
					var aborter = new Helpers.DelayedFinalizer();

					// Update x-axis labels cache
					impl.UpdateXLabelCache(xAxisClone, forceXAxisLabelUpdate, aborter, abortflag);

					// Update signals cache
					if( !abortflag.Aborted )
						foreach( GraphWrapper graph in graphs )
						{
							// The abort flag is checked after each graph, so a cancelled operation
							// stops between graphs instead of finishing the whole set.
							graph.Plotter.UpdateData(xAxisClone, forceCacheUpdate, aborter, abortflag);
							if( abortflag.Aborted )
								break;
						}
					xAxisClone.Dispose();
					// Exactly one of the abort and finalize paths runs.
					if( abortflag.Aborted )
						aborter.RaiseAbort();
					else
						aborter.RaiseFinalize();
				},
				timeout, onTimeout);
		}
		/// <summary>
		/// Draws every panel of the control into its draw buffer, then copies them to screen by
		/// refreshing each panel. Y head, Y axes, header and measure tools are drawn on every pass;
		/// the X axis is drawn with the result of the cache request; the graph panel is drawn only
		/// while _needRepaint_graphPanel is set. The elapsed time feeds the FPS and draw-time
		/// figures of the debug output.
		/// </summary>
		private void _GraphControl_Paint(object sender, PaintEventArgs e)
		{
			if( IsDisposed || Disposing || _impl.IsDisposed )
				return;

			// The panel refreshes below can re-enter painting; this flag turns those nested calls
			// into no-ops.
			if( _painting )
				return;
			_painting = true;
			try
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				_impl.DrawYHead(_yHeadPanel.DrawBuffer, _yHeadPanel.ClientRectangle);
				_impl.DrawYAxes(_yAxesPanel.DrawBuffer, _yAxesPanel.ClientRectangle);
				_impl.Header.DrawPanel(_impl.Header.Panel.DrawBuffer, _impl.Header.Panel.ClientRectangle);
				foreach( var tool in _impl.XAxis.MeasTools )
				{
					tool.DrawPanel(tool.Panel.DrawBuffer, tool.Panel.ClientRectangle);
				}

				// Short timeout for on-screen drawing; RedrawWithoutDataUpdate is passed as the
				// callback for when it expires.
				TimeSpan forceRedrawTimeout = TimeSpan.FromMilliseconds(200);
				bool forceRedraw = _UpdateSignalPointsCache(_impl,
					_dataChanged_graphPanel, _dataChanged_xAxisPanel,
					forceRedrawTimeout, RedrawWithoutDataUpdate);
				// The label flag is consumed here; the graph-panel flag is cleared only once the
				// graph has been drawn.
				_dataChanged_xAxisPanel = false;

				_impl.DrawXAxis(_xAxisPanel.DrawBuffer, _xAxisPanel.ClientRectangle, !forceRedraw);
				// When the cache request returns false the repaint flag stays set, so the graph is
				// drawn again on the next paint; the draw calls get the negated result as their
				// last argument.
				if( _needRepaint_graphPanel )
				{
					if( forceRedraw )
						_needRepaint_graphPanel = false;
					_impl.DrawGraph(_graphPanel.DrawBuffer, _graphPanel.ClientRectangle, !forceRedraw);

					// Draw debug parameters
					_DrawStringParameters(_graphPanel.DrawBuffer, _graphPanel.ClientRectangle);


					// Marks the buffer as holding a picture, so _GraphPanel_Paint can copy it
					// instead of asking for another full paint.
					_graphPanel.IsDrawn = true;
					_dataChanged_graphPanel = false;
				}
				_xAxisScroll.UpdateState();
				_yHeadPanel.Refresh();
				_yAxesPanel.Refresh();
				_impl.Header.Panel.Refresh();
				foreach( var panel in _impl.XAxis.MeasTools )
				{
					panel.Panel.Refresh();
				}
				_graphPanel.Refresh();
				_xAxisPanel.Refresh();
				sw.Stop();
				// Elapsed ticks divided by the stopwatch frequency give seconds.
				double time = (double)sw.ElapsedTicks / (double)Stopwatch.Frequency;

				_drawStopwatch.AddValue(time);
				_fpsCounter.Action();
			}
			finally
			{
				_painting = false;
			}
		}
		/// <summary>
		/// Draw debug parameters
		/// </summary>
		private void _DrawStringParameters(DrawBuffer buffer, Rectangle clipRect)
		{
			// Writes one text line per entry in the top-left corner: FPS (plus draw time in ms and
			// draw load in percent when extended), then each debug parameter with its current and
			// average value. Load is draw time times FPS, capped at 1: 0.02 s per frame at 25 FPS
			// gives 50%.
			var strs = new List<string>(_dbgParams.Count + (_drawFPS ? 3 : 0));
			if( _drawFPS )
			{
				double fps = _fpsCounter.GetLastFPS();
				double synktime = _drawStopwatch.GetLastVal();
				strs.Add(string.Format("FPS: {0:0.00}", fps));
				if( _drawFPSExtended )
				{
					strs.Add(string.Format("Draw: {0:### ##0}ms", synktime * 1000));
					strs.Add(string.Format("Draw: {0:##0}%", Math.Min(1, synktime * fps) * 100));
				}
			}
			foreach( var kvp in _dbgParams )
			{
				double current, average;
				kvp.Key.GetLastResult(out current, out average);
				// The format string gets {0} as the current and {1} as the average value.
				strs.Add(string.Format(kvp.Value, current, average));
			}
			if( strs.Count > 0 )
			{
				var font = _impl._xAxisScaleMajorFont.Info;
				var brush = _debugParamsPenToBrush.GetBrush(_impl._debugParamsPen.Info);
				// Lines are spaced by the font height and rounded to whole pixels.
				float height = buffer.GetFontHeight(font, true);
				for( int i = 0; i < strs.Count; i++ )
				{
					buffer.DrawString(strs[i], font, brush, clipRect.Left,
						clipRect.Top + (int)Math.Round(height * i));
				}
			}
		}
		/// <summary>
		/// Draws the whole chart into one buffer of imageSize for saving or printing, laid out from
		/// scratch on a GraphControlImpl copy with the given theme. The left column keeps the
		/// on-screen Y-head width and the rest of the width goes to the graph side; header and
		/// expanded tools stack on top, then the data area, the X axis and, when scrollers are
		/// shown, drawn copies of the scroll bars. Example: 800x600 with a 120-pixel column, header
		/// 20, one tool 30, X axis 40 and scroller 17 gives a data area starting at y 50 and 600 -
		/// 50 - 40 - 17 = 493 high.
		/// </summary>
		private void _GraphControl_Export(DrawBufferGdiPlus g, Size imageSize, Theme theme)
		{
			if( _impl.IsDisposed )
				return;

			// A separate implementation object, so exporting leaves the on-screen view, caches and
			// theme unchanged; it is disposed before each return below.
			GraphControlImpl impl = new GraphControlImpl(_impl, theme);
			const int px = 0;

			//YHead columns width - from current graph size
			int panelwYhead = _yHeadPanel.Width;

			//YAxes + GPanel + Hscroller columns width - to fit to image size
			int panelwMain = panelwYhead;
			int panelw = imageSize.Width - panelwMain;
			
			var panelrHeader = new Rectangle(panelwMain, 0, panelw, impl.Header.GetHeight(g));

			var panelrData = new Rectangle(panelwMain, 0, panelw, imageSize.Height);
			var panelrXAxis = new Rectangle(panelwMain, 0, panelw, impl.GetXAxisHeight(g));
			var panelrHScroll = new Rectangle(panelwMain, 0, panelw, this._xAxisScroll.Height);

			int yToolsStart = panelrHeader.Bottom;
			List<Rectangle> panelrTools = new List<Rectangle>(impl.XAxis.MeasTools.Count);
			foreach( var tool in impl.XAxis.MeasTools )
			{
				// A collapsed tool keeps an empty rectangle, so the list stays index-aligned with
				// MeasTools for the drawing loop below.
				var rect = tool.Collapsed ? Rectangle.Empty :
					new Rectangle(panelwMain, yToolsStart, panelw, tool.GetHeight(g));
				yToolsStart += rect.Height;
				panelrTools.Add(rect);
			}
			// The data area gets the height left after the rows above it and the X axis and
			// scroller below it.
			panelrData.Height -= yToolsStart;
			panelrData.Height -= panelrXAxis.Height;
			if( ShowScrollers )
				panelrData.Height -= panelrHScroll.Height;

			panelrData.Offset(0, yToolsStart);
			panelrXAxis.Offset(0, panelrData.Bottom);
			panelrHScroll.Offset(0, panelrXAxis.Bottom);

			// The Y-head block spans the header and tool rows, the Y-axes block the data and
			// X-axis rows, and the scroller block the scroller row, all in the left column.
			var panelrYHead = new Rectangle(px, 0, panelwYhead, yToolsStart);
			var panelrYAxis = new Rectangle(px, 0, panelwYhead, panelrData.Height + panelrXAxis.Height);
			var panelrYHScroll = new Rectangle(px, 0, panelwYhead, panelrHScroll.Height);

			panelrYAxis.Offset(0, panelrYHead.Bottom);
			panelrYHScroll.Offset(0, panelrYAxis.Bottom);

			// The copy is sized to the export data area before caches are built, so scales and
			// caches match the picture rather than the screen.
			impl.ViewAreaResize(panelrData.Size);

			// Export waits up to 20 seconds for the caches and shows the translated load-failure
			// message on timeout; if queuing fails nothing is drawn.
			TimeSpan forceRedrawTimeout = TimeSpan.FromSeconds(20);
			if( !_UpdateSignalPointsCache(impl, true, true, forceRedrawTimeout,
				() => { MessageBox.Show(this, FileMapperCache.localiz_DbgInfErr_LoadSignalFail.GetTranslation()); } ) )
			{
				impl.Dispose();
				return;
			}

			impl.DrawYHead(g, panelrYHead);
			impl.DrawYAxes(g, panelrYAxis);
			impl.Header.DrawPanel(g, panelrHeader);

			// Drawn with false as the last argument, while the on-screen paint passes the negated
			// cache result.
			impl.DrawGraph(g, panelrData, false);
			impl.DrawXAxis(g, panelrXAxis, false);
			for( int i = 0; i < impl.XAxis.MeasTools.Count; i++ )
				impl.XAxis.MeasTools[i].DrawPanel(g, panelrTools[i]);

			// Draw debug parameters
			_DrawStringParameters(g, panelrData);

			if( ShowScrollers )
			{
				DrawHScrollBar(g, _xAxisScroll, panelrHScroll);
				DrawHScrollBar(g, _yAxesScroll, panelrYHScroll);
			}
			// Black frames around the left column and around the whole picture.
			PenDescr pen = new PenDescr(Color.Black);
			g.DrawRectangle(pen, px, 0, panelrYHead.Width - 1, imageSize.Height - 1);
			g.DrawRectangle(pen, px, 0, imageSize.Width - 1, imageSize.Height - 1);
			impl.Dispose();
		}
		/// <summary>
		/// Draws a copy of a live scroll bar into the export buffer: a temporary HScrollBar gets
		/// the same enabled state, maximum, large change and value, is drawn to a bitmap, and the
		/// bitmap is clipped into r.
		/// </summary>
		private void DrawHScrollBar(DrawBufferGdiPlus g, HScrollBar scrollBar, Rectangle r)
		{
			using( Bitmap bmp = new Bitmap(r.Width, r.Height, g.Graphics) )
			{
				using( HScrollBar hbar = new HScrollBar() )
				{
					hbar.Enabled = scrollBar.Enabled;
					hbar.Maximum = scrollBar.Maximum;
					hbar.LargeChange = scrollBar.LargeChange;
					// Value is assigned after Maximum and LargeChange, so it falls inside the
					// copied range.
					hbar.Value = scrollBar.Value;
					hbar.Size = r.Size;
					hbar.DrawToBitmap(bmp, new Rectangle(0, 0, r.Width, r.Height));
					g.DrawImageUnscaledAndClipped(bmp, r);
				}
			}
		}


		#region Export/Graphics
		/// <summary>
		/// Returns a new bitmap with the chart drawn at imageSize in the given theme; the caller
		/// owns and disposes it.
		/// </summary>
		public Bitmap GetGraphAsImage(Size imageSize, Theme theme)
		{
			Bitmap img = new Bitmap(imageSize.Width, imageSize.Height);
			using( Graphics g = Graphics.FromImage(img) )
			using( DrawBufferGdiPlus db = new DrawBufferGdiPlus(g, imageSize) )
			{
				_GraphControl_Export(db, imageSize, theme);
			}
			return img;
		}
		#endregion

		#region Init
		/// <summary>
		/// Creates _impl with the default theme and subscribes to its events that affect layout and
		/// redraw; DisposeImplementation removes each subscription.
		/// </summary>
		private void InitializeImplementation()
		{
			_impl = new GraphControlImpl(DefaultTheme);
			_impl.Header.VisibleChanged += UpdateLayout;
			_impl.Header.ViewTypeChanged += UpdateLayout;
			_impl.SightPointDataChanged += OnSightPointDataChanged;
			_impl.Graphs.ActiveItemChanged += OnActiveGraphChanged;
			_impl.Graphs.GraphImageModified += GraphImageModified;
			_impl.Axes.AxisImageModified += AxisImageModified;
			// When the X axis object is replaced, the XAxis setter moves the measure-tool
			// subscriptions to the new axis.
			if( _impl.XAxis != null )
			{
				_impl.XAxis.MeasToolInserted += _XAxis_MeasToolInserted;
				_impl.XAxis.MeasToolRemoved += _XAxis_MeasToolRemoved;
			}
		}
		/// <summary>
		/// A second call returns at once because _impl is already disposed.
		/// </summary>
		private void DisposeImplementation()
		{
			if( _impl.IsDisposed )
				return;
			_impl.Header.VisibleChanged -= UpdateLayout;
			_impl.Header.ViewTypeChanged -= UpdateLayout;
			_impl.SightPointDataChanged -= OnSightPointDataChanged;
			_impl.Graphs.ActiveItemChanged -= OnActiveGraphChanged;
			_impl.Graphs.GraphImageModified -= GraphImageModified;
			_impl.Axes.AxisImageModified -= AxisImageModified;
			if( _impl.XAxis != null )
			{
				_impl.XAxis.MeasToolInserted -= _XAxis_MeasToolInserted;
				_impl.XAxis.MeasToolRemoved -= _XAxis_MeasToolRemoved;
			}
			DeinitializeXAxisScroll();
			_impl.Dispose();
		}
		private void CreateAsyncDispatcher()
		{
			_asyncDispatcher = new AsyncGUIDispatcher(this);
		}
		private void DisposeAsyncDispatcher()
		{
			_asyncDispatcher.Dispose();
		}
		#endregion

		#region Toolstrip
		/// <summary>
		/// Side of the reference item at which InsertToolStripItem places a new item.
		/// </summary>
		public enum ToolStripItemInsert
		{
			Before,
			After,
		}
		[Flags]
		public enum ToolStripItemHandling
		{
			None = 0x00,
			/// <summary>
			/// Item will be autodisabled if there are no graphs or will be enabled otherwise.
			/// </summary>
			AutoDisable = 0x01,
		}

		/// <summary>
		/// Toolstrip visibility: Hidden comes from ShowToolStrip = false; Visible and Empty both
		/// count as shown, Empty meaning the strip has no items.
		/// </summary>
		private enum EnmToolstripState
		{
			Hidden,
			Empty,
			Visible,
		}
		/// <summary>
		/// Show/Hide all toolstrip
		/// </summary>
		[Category("Graph ToolStrip"), Description("Show/hide toolstrip."), DefaultValue(true)]
		public bool ShowToolStrip
		{
			get { return _ShowToolStripState != EnmToolstripState.Hidden; }
			set
			{
				_ShowToolStripState = value ? EnmToolstripState.Visible : EnmToolstripState.Hidden;
				_UpdateToolstripPanelVisibleState();
			}
		}
		private EnmToolstripState _ShowToolStripState = EnmToolstripState.Visible;
		/// <summary>
		/// Items in this list are skipped by _UpdateToolStripState instead of being enabled only
		/// while visible graphs exist.
		/// </summary>
		private List<ToolStripItem> _autoDisabledExternalToolStripItems = new List<ToolStripItem>(10);
		/// <summary>
		/// Works out Visible or Empty from the item count unless the strip is hidden, then shows or
		/// hides the strip and sets the main table's first row to 25 or 0 pixels. The row is
		/// touched only when visibility actually changes.
		/// </summary>
		private void _UpdateToolstripPanelVisibleState()
		{
			if( _ShowToolStripState == EnmToolstripState.Visible || _ShowToolStripState == EnmToolstripState.Empty )
				_ShowToolStripState = _toolStrip.Items.Count == 0 ? EnmToolstripState.Empty : EnmToolstripState.Visible;
			bool show = _ShowToolStripState != EnmToolstripState.Hidden;
			if( _toolStrip.Visible != show )
			{
				_toolStrip.Visible = show;
				_mainTableLayoutPanel.RowStyles[0].Height = show ? 25 : 0;
			}
		}
		/// <summary>
		/// Insert external tool to tool strip.
		/// </summary>
		/// <param name="item">Tool to insert - it will not be copied.</param>
		/// <param name="insertAt">
		/// Item to indicate where to insert tool.
		/// Tool will be inserted at the end of strip if the value is null.
		/// </param>
		/// <param name="position">If graph will be inserted before or after parameter insertAt.</param>
		public void InsertToolStripItem(ToolStripItem item, ToolStripItem insertAt, ToolStripItemInsert position)
		{
			InsertToolStripItem(item, insertAt, position, ToolStripItemHandling.None);
		}
		/// <summary>
		/// Insert external tool to tool strip.
		/// </summary>
		/// <param name="item">Tool to insert - it will not be copied.</param>
		/// <param name="insertAt">
		/// Item to indicate where to insert tool.
		/// Tool will be inserted at the end of strip if value is null.
		/// </param>
		/// <param name="position">If graph will be inserted before or after parameter insertAt.</param>
		/// <param name="handling">Behaviour information</param>
		public void InsertToolStripItem(ToolStripItem item, ToolStripItem insertAt, ToolStripItemInsert position, ToolStripItemHandling handling)
		{
			if( item == null )
				return;
			// Locking on the items collection makes the public insert and remove methods wait for
			// each other.
			lock( _toolStrip.Items )
			{
				bool isAfter = position == ToolStripItemInsert.After;
				int pos = -1;
				if( insertAt != null )
					pos = _toolStrip.Items.IndexOf(insertAt);
				// An unknown or null reference item puts the new item at the end for After and at
				// the start for Before. Example: items A, B, C with insertAt B and After give
				// index 2, between B and C.
				if( pos < 0 || pos >= _toolStrip.Items.Count )
					pos = isAfter ? _toolStrip.Items.Count : 0;
				else if( isAfter )
					pos++;
				InsertToolStripItem(item, pos, handling);
			}
		}
		/// <summary>
		/// Insert external tool to tool strip.
		/// </summary>
		/// <param name="item">Tool to insert - it will not be copied.</param>
		/// <param name="insertAt"> Index to indicate where to insert graph.</param>
		public void InsertToolStripItem(ToolStripItem item, int insertAt)
		{
			InsertToolStripItem(item, insertAt, ToolStripItemHandling.None);
		}
		/// <summary>
		/// Insert external tool to tool strip.
		/// </summary>
		/// <param name="item">Tool to insert - it will not be copied.</param>
		/// <param name="insertAt"> Index to indicate where to insert graph.</param>
		/// <param name="handling">Behaviour information</param>
		public void InsertToolStripItem(ToolStripItem item, int insertAt, ToolStripItemHandling handling)
		{
			if( item == null )
				return;
			lock( _toolStrip.Items )
			{
				// The index is clamped into 0..Count, so -1 inserts first and a large number
				// appends.
				insertAt = Math.Min(Math.Max(insertAt, 0), _toolStrip.Items.Count);
				_toolStrip.Items.Insert(insertAt, item);
				if( (handling & ToolStripItemHandling.AutoDisable) == 0 )
					_autoDisabledExternalToolStripItems.Add(item);
				// Adding the first item can switch the strip from Empty to Visible.
				_UpdateToolstripPanelVisibleState();
			}
		}
		/// <summary>
		/// Remove external tool from tool strip
		/// </summary>
		/// <param name="item">Tool to remove</param>
		public void RemoveToolStripItem(ToolStripItem item)
		{
			if( item == null )
				return;
			lock( _toolStrip.Items )
			{
				// Removing an item that is not present changes nothing but still re-evaluates
				// visibility.
				int pos = _toolStrip.Items.IndexOf(item);
				if( pos >= 0 && pos < _toolStrip.Items.Count )
					_toolStrip.Items.RemoveAt(pos);
				pos = _autoDisabledExternalToolStripItems.IndexOf(item);
				if( pos >= 0 && pos < _autoDisabledExternalToolStripItems.Count )
					_autoDisabledExternalToolStripItems.RemoveAt(pos);
				_UpdateToolstripPanelVisibleState();
			}
		}
		/// <summary>
		/// Takes every item off the toolstrip and returns them in order, clearing the list of
		/// excepted items; the strip then counts as Empty.
		/// </summary>
		public System.Collections.Generic.List<ToolStripItem> StealMenuToolStrip()
		{
			lock( _toolStrip.Items )
			{
				var arr = new List<ToolStripItem>(_toolStrip.Items.Count);
				foreach( ToolStripItem item in _toolStrip.Items )
					arr.Add(item);
				_autoDisabledExternalToolStripItems.Clear();
				_toolStrip.Items.Clear();
		        _UpdateToolstripPanelVisibleState();
				return arr;
			}
		}
		/// <summary>
		/// Enables toolstrip items only while at least one graph is visible, skipping separators
		/// and excepted items; shows the graphs menu only with two or more graphs; mirrors marker
		/// and sight-point states; and sets each measure-tool button from its tool.
		/// </summary>
		private void _UpdateToolStripState()
		{
			bool haveGraphs = _impl.Graphs.CountVisible != 0;
			foreach( ToolStripItem item in _toolStrip.Items )
			{
				if( item is ToolStripSeparator || _autoDisabledExternalToolStripItems.Contains(item) )
					continue;
				item.Enabled = haveGraphs;
			}

			_toolStripButtonGraphs.Visible = _impl.GraphCount > 1;
			_toolStripButtonGraphs.Enabled = _impl.GraphCount > 1;

			_toolStripButtonShowMarkers.Checked = ShowMarkers;
			_toolStripButtonSightPoint.Visible = _impl.SightPointAvailable;
			_toolStripButtonSightPoint.Checked = _impl.ShowSightPoint;

			foreach( AxisMeasureTool tool in _impl.XAxis.MeasTools )
			{
				ToolStripButton button = null;
				// A tool's button is found through a Tag that refers to the tool.
				foreach( ToolStripItem item in _toolStrip.Items )
				{
					if( item.Tag as AxisMeasureTool == tool )
					{
						button = item as ToolStripButton;
						break;
					}
				}
				if( button != null )
				{
					// A disabled tool's button stays visible while the tool is expanded, but is
					// disabled; Checked mirrors the expanded state.
					button.Visible = tool.Enabled || !tool.Collapsed;
					button.Enabled = tool.Enabled;
					button.Checked = !tool.Collapsed;
				}
			}
		}
		/// <summary>
		/// Rebuilds the graphs drop-down each time it opens: one check item per graph, grouped by
		/// the graph's group and showing its image or, without one, its colour. Toggling an item
		/// shows or hides that graph.
		/// </summary>
		private void _toolStripButtonGraphs_DropDownOpening(object sender, EventArgs e)
		{
			if( _impl.GraphCount < 1 )
				return;

			List<MenuBuilder.ItemInfo> items = new List<MenuBuilder.ItemInfo>(_impl.GraphCount);
			// Graphs with FilteredMarksCnt above zero are held hidden by filters and are left out
			// of the menu.
			foreach( var wrapper in _impl.Graphs )
				if( wrapper.FilteredMarksCnt <= 0 )
				{
					MenuBuilder.ItemInfo itm = new MenuBuilder.ItemInfo(wrapper, wrapper.Name, wrapper.Group, wrapper.Visible) {
						ToolTipText = wrapper.Graph.Description
					};
					if( wrapper.Image != null )
					{
						itm.Image = wrapper.Image;
					}
					else
					{
						itm.CheckColor = wrapper.Color;
					}
					// Keeps the item's image in step if the graph image changes while the menu is
					// open.
					_graphMenuImageChangesProc.Add(new ImageChangedProxy(wrapper, itm));
					items.Add(itm);
				}

			// Old items are removed before the close item and the new list are appended.
			MenuBuilder.DestroyMenu(_toolStripButtonGraphs.DropDown, false);

			MenuBuilder menublder = new MenuBuilder(items, false);
			MenuBuilder.CreateCloseMenuItem(_toolStripButtonGraphs.DropDown);
			menublder.AppendMenuItemsTo(_toolStripButtonGraphs.DropDown);
			menublder.OnItemStateChanged += _ChangeGraphState;
		}
		/// <summary>
		/// Drops the image subscriptions made when the menu opened.
		/// </summary>
		private void _toolStripButtonGraphs_DropDownClosed(object sender, EventArgs e)
		{
			foreach( var wrp in _graphMenuImageChangesProc )
				wrp.Dispose();
			_graphMenuImageChangesProc.Clear();
		}
		private void _ChangeGraphState(MenuBuilder.ItemInfo itemInfo)
		{
			GraphWrapper wrapper = itemInfo.Tag as GraphWrapper;
			if( wrapper == null )
				return;
			ShowHideGraph(wrapper.Graph, itemInfo.Checked);
		}
		/// <summary>
		/// Only the two AllowManipulate modes toggle; in either Forbid mode a click does nothing.
		/// </summary>
		private void _toolStripButtonShowMarkers_Click(object sender, EventArgs e)
		{
			if( _MarkersMode == MarkersModeEnum.AllowManipulate_ShowMarkers )
			{
				MarkersMode = MarkersModeEnum.AllowManipulate_HideMarkers;
				_toolStripButtonShowMarkers.Checked = false;
			}
			else if( _MarkersMode == MarkersModeEnum.AllowManipulate_HideMarkers )
			{
				MarkersMode = MarkersModeEnum.AllowManipulate_ShowMarkers;
				_toolStripButtonShowMarkers.Checked = true;
			}
			else
				return;

			RedrawWithoutDataUpdate();
		}
		private void _toolStripButtonSightPoint_Click(object sender, EventArgs e)
		{
			// The button uses CheckOnClick, so its checked state is already the requested value.
			ShowSightPoint = _toolStripButtonSightPoint.Checked;
		}
		/// <summary>
		/// Saves the chart as a picture in the format chosen by the dialog filter index: 1 JPEG at
		/// quality 95, 2 PNG, 3 GIF, 4 BMP. The picture has ExportImageSize, or the split container
		/// size when that is empty, and the current theme. Any error, including a missing JPEG
		/// encoder, is shown in a message box.
		/// </summary>
		private void _toolStripButton_SaveAs_Click(object sender, EventArgs e)
		{
			try
			{
				_saveFileDialog.FileName = _exportFileName;
				if( _saveFileDialog.ShowDialog(Parent) != DialogResult.OK )
					return;
				// Only the name without extension is remembered for the next dialog.
				_exportFileName = System.IO.Path.GetFileNameWithoutExtension(_saveFileDialog.FileName);

				Size imageSize = _exportImageSize;
				if( imageSize.IsEmpty )
					imageSize = _splitContainer.ClientSize;
				using( Bitmap img = GetGraphAsImage(imageSize, Theme) )
				{
					switch( _saveFileDialog.FilterIndex )
					{
						case 1:
							//jpeg image quality equals 95%
							EncoderParameters epars = new EncoderParameters(1);
							epars.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
							//find codecinfo for JPEG format
							ImageCodecInfo jpgInfo = null;
							// The JPEG encoder is looked up by format GUID, because Save with
							// quality parameters needs an ImageCodecInfo.
							ImageCodecInfo[] imagecodecInfos = ImageCodecInfo.GetImageEncoders();
							foreach( ImageCodecInfo codecInfo in imagecodecInfos )
							{
								if( codecInfo.FormatID == ImageFormat.Jpeg.Guid )
								{
									jpgInfo = codecInfo;
									break;
								}
							}
							if( jpgInfo == null )
								throw new Exception(localiz_ImageCodecNotFound.GetTranslation());
							//save graph as jpeg image
							img.Save(_saveFileDialog.FileName, jpgInfo, epars);
							break;
						case 2:
							img.Save(_saveFileDialog.FileName, ImageFormat.Png);
							break;
						case 3:
							img.Save(_saveFileDialog.FileName, ImageFormat.Gif);
							break;
						case 4:
							img.Save(_saveFileDialog.FileName, ImageFormat.Bmp);
							break;
					}
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show(this, ex.Message);
			}
		}
		/// <summary>
		/// Prints only after the print dialog is confirmed; the pages come from
		/// _printDocument_PrintPage.
		/// </summary>
		private void _toolStripButton_Print_Click(object sender, EventArgs e)
		{
			if( _printDialog.ShowDialog() != DialogResult.OK )
				return;			
			_printDocument.Print();
		}
		/// <summary>
		/// The preview dialog drives the same print document, so it shows the pages that printing
		/// produces; errors are shown instead of thrown.
		/// </summary>
		private void _toolStripButton_PrintPreview_Click(object sender, EventArgs e)
		{
			try
			{
				_printPreviewDialog.ShowDialog();
			}
			catch( Exception ex )
			{
				MessageBox.Show(_graphPanel, ex.Message, String.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		private void _toolStripButton_PageSetup_Click(object sender, EventArgs e)
		{
			try
			{
				// Metric units in the dialog follow the current region.
				_pageSetupDialog.EnableMetric = System.Globalization.RegionInfo.CurrentRegion.IsMetric;
				_pageSetupDialog.PageSettings = _pageSettings;
				_pageSetupDialog.ShowDialog();
				// The settings are read back after the dialog closes, whichever button closed it.
				_pageSettings = _pageSetupDialog.PageSettings;
			}
			catch( Exception ex )
			{
				MessageBox.Show(_graphPanel, ex.Message, String.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		/// <summary>
		/// Writes the data of each visible graph to a text file chosen by the user: per graph its
		/// name, one tab-separated time and value line per sample, then a blank line. The first
		/// graph overwrites the file and the others append to it.
		/// </summary>
		private void _toolStripButtonExport_Click(object sender, EventArgs e)
		{
			try
			{
				string filename = null;
				using (SaveFileDialog dlg = new SaveFileDialog())
				{
					dlg.AddExtension = true;
					dlg.AutoUpgradeEnabled = true;
					dlg.CheckFileExists = false;
					dlg.CheckPathExists = true;
					dlg.CreatePrompt = false;
					dlg.DefaultExt = "txt";
					dlg.Filter = localiz_ExportDlgFilter_Text.GetTranslation();
					dlg.FilterIndex = 0;
					dlg.OverwritePrompt = true;
					dlg.ShowHelp = false;
					dlg.Title = localiz_ExportDlgTitle_Text.GetTranslation();
					dlg.ValidateNames = false;
					dlg.FileName = "data";
					if (dlg.ShowDialog() != DialogResult.OK)
						return;
					filename = dlg.FileName;
				}
				StringBuilder sb = new System.Text.StringBuilder(1024);
				bool isFirst = true;
				for (int i = 0; i < VisibleGraphsCount; i++)
				{
					// The data table comes from a PlotterY_t, or else a PlotterXY; any other
					// plotter gives null and a "Could not export" block.
					IDataSourceTable data = (VisibleGraphs[i].Plotter as PlotterY_t)?.DataSource;
					        data = data ?? (VisibleGraphs[i].Plotter as PlotterXY)?.DataSource;
					sb.Clear();
					ExportSignalToText(sb, VisibleGraphs[i].Name, data);

					if (isFirst)
					{
						System.IO.File.WriteAllText(filename, sb.ToString());
					}
					else
					{
						System.IO.File.AppendAllText(filename, sb.ToString());
					}
					isFirst = false;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message);
			}
		}
		/// <summary>
		/// Appends one graph block to sb. Null data writes "Could not export"; if GetTableData
		/// fails for all PointsCnt samples from index 0, "No data" is written; neither case gets
		/// the trailing blank line.
		/// </summary>
		private void ExportSignalToText(StringBuilder sb, string name, IDataSourceTable data)
		{
			sb.AppendLine(name);
			if (data == null)
			{
				sb.AppendLine("Could not export");
				return;
			}

			DataSample[] samples = null;
			if (!data.GetTableData(0, (int)data.PointsCnt, ref samples))
			{
				sb.AppendLine("No data");
				return;
			}

			for (int i = 0; i < samples.Length; i++)
			{
				// Time and value are formatted with the current culture's defaults.
				sb.AppendLine(string.Format("{0}\t{1}", samples[i].Time, samples[i].Value));
			}
			sb.AppendLine();
		}
		#endregion

		#region Print
		/// <summary>
		/// Draws one page: the chart fills the margin rectangle, with the origin moved to its
		/// top-left corner and the print theme applied. A margin size of zero or less prints
		/// nothing.
		/// </summary>
		private void _printDocument_PrintPage(object sender, PrintPageEventArgs e)
		{
			Size imageSize = e.MarginBounds.Size;
			if( imageSize.Width <= 0 || imageSize.Height <= 0 )
				return;
			e.Graphics.TranslateTransform(e.MarginBounds.Left, e.MarginBounds.Top);
			Theme theme = DefaultPrintTheme;
			using( DrawBufferGdiPlus db = new DrawBufferGdiPlus(e.Graphics, imageSize) )
			{
				_GraphControl_Export(db, imageSize, theme);
			}
			e.Graphics.ResetTransform();
		}

		#endregion

		#region Data manipulate
		/// <summary>
		/// Snapshot of the view of every Y axis followed by the X axis. Setting it restores each
		/// state in the given order and then rebuilds the data caches for the new view.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IEnumerable<AxisViewState> ViewState
		{
			get
			{
				var states = new List<AxisViewState>(Axes.Count + 1);
				foreach( var axis in Axes )
				{
					states.Add(axis.ViewState);
				}

				// The X axis state is the last item of the list.
				states.Add(XAxis.ViewState);
				return states;
			}
			set
			{
				foreach( var state in value )
				{
					state.Restore();
				}
				_UpdateDataOnViewAreaChange();
			}
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public GraphCollection Graphs
		{
			get { return _impl.Graphs; }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public List<GraphWrapper> VisibleGraphs
		{
			get { return _impl.Graphs.VisibleItems; }
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int VisibleGraphsCount
		{
			get { return _impl.Graphs.CountVisible; }
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AxisCollection Axes
		{
			get { return _impl.Axes; }
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public List<Axis> VisibleAxes
		{
			get { return _impl.Axes.VisibleItems; }
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int VisibleAxesCount
		{
			get { return _impl.Axes.CountVisible; }
		}
		/// <summary>
		/// Add graph to GraphControl. Graph will be inserted to existing or new one Y axis.
		/// </summary>
		/// <param name="graph">Graph data to insert</param>
		/// <returns>Created GraphWrapper</returns>
		public GraphWrapper AddGraph(SimpleGraph graph)
		{
			return AddGraph(graph, null);
		}
		public List<GraphWrapper> AddGraphs(List<SimpleGraph> graphs)
		{
			return AddGraphs(graphs, (Axis)null);
		}
		/// <summary>
		/// Add graph to GraphControl.
		/// </summary>
		/// <param name="graph">Graph data to insert</param>
		/// <param name="axis">Existing Axis to insert graph.
		/// If this value is null new Axis will be created.</param>
		public GraphWrapper AddGraph(SimpleGraph graph, Axis axis)
		{
			// Returns null while disposing, and also when called off the UI thread: the add is
			// then posted to the UI thread and runs later, so the caller gets no wrapper.
			if( Disposing || IsDisposed )
				return null;
			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed ) AddGraph(graph, axis);
				});
				return null;
			}

			// An axis that no collection owns yet is added to this control's axes and sized to the
			// current view; an axis owned by another control is refused with an exception.
			GraphWrapper wrapper = new GraphWrapper(graph, axis);
			_impl.Graphs.Add(wrapper);
			if( wrapper.Axis.Owner == null )
			{
				_impl.Axes.Add(wrapper.Axis);
				_impl._InitNewYAxesWithCurrentSize(new List<Axis>{wrapper.Axis});
			}
			else if( wrapper.Axis.Owner != _impl.Axes )
			{
				throw new InvalidOperationException("Can't add graph registered in other GraphControl");
			}

			// For a hidden graph only the toolstrip state is refreshed; no layout, event or redraw
			// follows.
			if( !graph.Visible )
			{
				_UpdateToolStripState();
				return wrapper;
			}

			UpdateLayout();
			_yAxes_Arrange();
			if( GraphVisibleChanged != null )
				GraphVisibleChanged(this, new GraphChangedEventArgs(graph, wrapper.Index));
			// Marked as pending; with deferred updating on, the timer draws it, otherwise it is
			// drawn at once.
			_dataChanged_Deferred = true;
			if( !_deferDataUpdate )
			{
				_Redraw(true, true, true);
			}
			return wrapper;
		}
		/// <summary>
		/// Adds several graphs in one pass and does layout, events and redraw once. With a null
		/// axis each wrapper's own axis is added; with a given axis all graphs share it and it is
		/// added once if no collection owns it yet. Threading and disposal follow AddGraph.
		/// </summary>
		public List<GraphWrapper> AddGraphs(List<SimpleGraph> graphs, Axis axis)
		{
			if( Disposing || IsDisposed )
				return null;

			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed )
						AddGraphs(graphs, axis);
				});
				return null;
			}
			int visCnt = 0;
			List<GraphWrapper> addedWrappers = new List<GraphWrapper>(graphs.Count);
			List<Axis> axesForAllGraphs = new List<Axis>(graphs.Count);
			foreach( var graph in graphs )
			{
				GraphWrapper wrapper = new GraphWrapper(graph, axis);
				if( graph.Visible )
					visCnt++;
				addedWrappers.Add(wrapper);
				if( axis == null )
				{
					// no work - will be inited later
					axesForAllGraphs.Add(wrapper.Axis);
				}
			}
			_impl.Graphs.AddRange(addedWrappers);
			if( axis == null )
			{
				_impl.Axes.AddRange(axesForAllGraphs);
				_impl._InitNewYAxesWithCurrentSize(axesForAllGraphs);
			}
			else if( axis.Owner == null )
			{
				_impl.Axes.Add(axis);
				_impl._InitNewYAxesWithCurrentSize(new List<Axis>{axis});
			}
			else if( axis.Owner != _impl.Axes )
			{
				throw new ObjectDisposedException("AxisCollection");
			}

			if( visCnt <= 0 )
			{
				_UpdateToolStripState();
				return addedWrappers;
			}

			UpdateLayout();
			_yAxes_Arrange();
			// The visibility event is raised once per added graph that is visible.
			if( GraphVisibleChanged != null )
				foreach( var wrapper in addedWrappers )
					if( wrapper.Visible )
						GraphVisibleChanged(this, new GraphChangedEventArgs(wrapper.Graph, wrapper.Index));
			_dataChanged_Deferred = true;
			if( !_deferDataUpdate )
			{
				_Redraw(true, true, true);
			}
			return addedWrappers;
		}
		/// <summary>
		/// Pairs graphs with axes by position; lists of different lengths throw
		/// InvalidDataException. Every paired axis is added to the axis collection.
		/// </summary>
		public List<GraphWrapper> AddGraphs(List<SimpleGraph> graphs, List<Axis> axes)
		{
			if( Disposing || IsDisposed )
				return null;

			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed )
						AddGraphs(graphs, axes);
				});
				return null;
			}
			if( graphs.Count != axes.Count )
				throw new System.IO.InvalidDataException();
			int visCnt = 0;
			List<GraphWrapper> addedWrappers = new List<GraphWrapper>(graphs.Count);
			List<Axis> axesForAllGraphs = new List<Axis>(graphs.Count);
			for( int i = 0; i < graphs.Count; i++ )
			{
				GraphWrapper wrapper = new GraphWrapper(graphs[i], axes[i]);
				if( wrapper.Visible )
					visCnt++;
				addedWrappers.Add(wrapper);
				axesForAllGraphs.Add(wrapper.Axis);
			}
			_impl.Graphs.AddRange(addedWrappers);
			_impl.Axes.AddRange(axesForAllGraphs);
			_impl._InitNewYAxesWithCurrentSize(axesForAllGraphs);

			if( visCnt <= 0 )
			{
				_UpdateToolStripState();
				return addedWrappers;
			}

			UpdateLayout();
			_yAxes_Arrange();
			if( GraphVisibleChanged != null )
				foreach( var wrapper in addedWrappers )
					if( wrapper.Visible )
						GraphVisibleChanged(this, new GraphChangedEventArgs(wrapper.Graph, wrapper.Index));
			_dataChanged_Deferred = true;
			if( !_deferDataUpdate )
			{
				_Redraw(true, true, true);
			}
			return addedWrappers;
		}
		/// <summary>
		/// Graph and axis images affect header and axis sizes, so layout and split are redone only
		/// when the size really changes.
		/// </summary>
		private void GraphImageModified(GraphWrapper gw, Size oldSize, Size newSize)
		{
			if( oldSize == newSize )
				return;
			UpdateLayout();
			_yAxes_Arrange();
		}
		private void AxisImageModified(Axis axis, Size oldSize, Size newSize)
		{
			if( oldSize == newSize )
				return;
			UpdateLayout();
			_yAxes_Arrange();
		}
		/// <summary>
		/// Remove graph from GraphControl.
		/// </summary>
		/// <param name="graph">Graph to remove.</param>
		public void RemoveGraph(SimpleGraph graph)
		{
			// Off the UI thread the removal is posted and this call returns at once.
			if( Disposing || IsDisposed )
				return;

			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() => { RemoveGraph(graph); });
				return;
			}

			// Only the first wrapper holding this graph is removed.
			var graphs = _impl.Graphs.Items;
			for( int i = 0; i < graphs.Count; i++ )
			{
				if( graph != graphs[i].Graph )
					continue;
				_impl.Graphs.RemoveAt(i, true);
				break;
			}

			// The cursor point is dropped when its graph leaves.
			if( _markerPos != null && _markerPos.ConnectedGraph.Graph == graph )
				_markerPos = null;
			UpdateLayout();
			_yAxes_Arrange();
		}
		/// <summary>
		/// Remove graph from GraphControl.
		/// </summary>
		/// <param name="graph">Graph to remove.</param>
		public void RemoveGraph(GraphWrapper graph)
		{
			if( Disposing || IsDisposed )
				return;

			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() => { RemoveGraph(graph); });
				return;
			}

			// A graph held hidden by filters is made invisible first, then detached from every
			// filter before removal.
			if( graph.FilteredMarksCnt > 0 )
				graph.Visible = false;
			foreach( var item in _filters )
			{
				item.RemoveGraph(graph);
			}
			_impl.Graphs.Remove(graph);
			if( _markerPos != null && _markerPos.ConnectedGraph == graph )
				_markerPos = null;
			UpdateLayout();
			_yAxes_Arrange();
		}
		
		/// <summary>
		/// Remove all graphs and axis from GraphControl.
		/// </summary>
		public void ClearGraphs()
		{
			if( Disposing || IsDisposed )
				return;

			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(ClearGraphs);
				return;
			}

			// Layout is rebuilt only if an axis was visible, since otherwise nothing shown
			// changes.
			var hasAxes = VisibleAxesCount != 0;
			_impl.Axes.Clear();
			_impl.Graphs.Clear();
			_markerPos = null;
			if( hasAxes )
			{
				UpdateLayout();
				_yAxes_Arrange();
			}
		}
		/// <summary>
		/// Remove all markers from all graphs.
		/// </summary>
		public void ClearMarkers()
		{
			// Removes the static markers of every graph, visible or not; no redraw is requested
			// here.
			foreach( GraphWrapper wrapper in _impl.Graphs )
			{
				wrapper.ClearMarkers();
			}
		}
		public void ClearCursors()
		{
			foreach( AxisMeasureTool tool in _impl.XAxis.MeasTools )
			{
				tool.RemoveAllCursors();
			}
		}
		public void ClearAll()
		{
			ClearGraphs();
			ClearCursors();
		}
		public GraphWrapper FindGraph(string sortKey)
		{
			return _impl.Graphs.FindGraph(sortKey);
		}

		#endregion

		#region Graph visibility
		/// <summary>
		/// Show/Hide registered in GraphControl graph
		/// </summary>
		/// <param name="graph">Registered simple graph</param>
		/// <param name="visible">Value to set. true - show; false - hide</param>
		public void ShowHideGraph(SimpleGraph graph, bool visible)
		{
			// A graph not registered in this control throws ArgumentException.
			if( graph == null )
				throw new ArgumentNullException("graph");
			GraphWrapper wrapper = _impl.GetGraph(graph);
			if( wrapper == null )
				throw new ArgumentException("Graph does not belong to this GraphControl.", "graph");
			ShowHideGraph(wrapper, visible);
		}
		/// <summary>
		/// Show/Hide registered in GraphControl graph
		/// </summary>
		/// <param name="gw">graph wrapper</param>
		/// <param name="visible">Value to set. true - show; false - hide</param>
		public void ShowHideGraph(GraphWrapper gw, bool visible)
		{
			// Setting the current state again raises no events.
			if( gw.Visible == visible )
				return;
			gw.Visible = visible;
			if( !visible )
			{
				// A hidden graph drops its cached points.
				gw.Graph.Plotter.ClearCachePoints();
				if( _markerPos != null && _markerPos.ConnectedGraph == gw )
					_markerPos = null;
			}
			if( GraphVisibleChanged != null )
				GraphVisibleChanged(this, new GraphChangedEventArgs(gw.Graph, gw.Index));

			// Keeps an active graph where possible: the shown graph becomes active if none is, and
			// a hidden active graph is replaced through UpdateActiveItem.
			GraphWrapper wrapper = _impl.Graphs.ActiveItem;
			if( wrapper == null )
			{
				if( visible )
					_impl.Graphs.ActiveItem = gw;
			}
			else if( !wrapper.Visible )
			{
				_impl.Graphs.UpdateActiveItem();
			}
			// Visibility can add or remove axes, so layout, split and data are refreshed.
			RefreshYAxes();
		}
		/// <summary>
		/// Called on graph color change.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called on graph color change.")]
		public event EventHandler<GraphChangedEventArgs> GraphColorChanged;
		/// <summary>
		/// Called on graph's visible state change.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called on graph show/hide.")]
		public event EventHandler<GraphChangedEventArgs> GraphVisibleChanged;
		/// <summary>
		/// Called on active graph changed.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called when graph is selected or no graphs selected.")]
		public event EventHandler<GraphChangedEventArgs> GraphActiveChanged;
		/// <summary>
		/// Forwards the change, with (null, -1) when nothing is active, and redraws the graph.
		/// </summary>
		private void OnActiveGraphChanged(object sender, ActiveGraphChangedEventArgs e)
		{
			if( GraphActiveChanged != null )
			{
				if( e.NewItem == null )
					GraphActiveChanged(this, new GraphChangedEventArgs(null, -1));
				else
					GraphActiveChanged(this, new GraphChangedEventArgs(e.NewItem.Graph, e.NewItem.Index));
			}
			RedrawWithoutDataUpdate();
		}
		#endregion

		#region Scroll
		/// <summary>
		/// X scrolling is handed to the scroll bar attached to _impl.
		/// </summary>
		public void ScrollByX(double screen_pixels)
		{
			_xAxisScroll.DoScroll(screen_pixels);
		}
		/// <summary>
		/// Y scrolling changes only the vertical view, so the chart is redrawn without reloading
		/// data.
		/// </summary>
		public void ScrollByY(double screen_pixels, Axis axis)
		{
			axis.ScrollView(screen_pixels);
			RedrawWithoutDataUpdate();
		}
		public void ScrollByY(double screen_pixels)
		{
			foreach( Axis axis in VisibleAxes )
			{
				axis.ScrollView(screen_pixels);
			}
			RedrawWithoutDataUpdate();
		}
		/// <summary>
		/// Resets the X view to the range 0..TrackRange between the axis bounds on screen, then
		/// scrolls to the end. Without an AxisTimeTracker nothing happens; a range of zero or less
		/// only scrolls to the end.
		/// </summary>
		private void _xAxis_RestoreTracking()
		{
			Axis axis = _impl.XAxis;
			var tracker = axis.Tracker as AxisTimeTracker;
			if( tracker == null ) return;
			double size = tracker.TrackRange;
			if( size > 0 )
			{
				_impl.XAxis.SetView(0, size, axis.Bound, axis.Length - axis.Bound);
			}
			_xAxisScroll.DoScrollEnd();
		}
		#endregion

		#region Zoom
		/// <summary>
		/// Fit all graphs to window.
		/// </summary>
		public void FitToWindow()
		{
			// Operations that change X use _UpdateDataOnViewAreaChange because the point caches
			// are built against the X view; the Y-only ones below just redraw.
			_impl.FitToWindow();
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Fit X-axis of all graphs to window.
		/// </summary>
		public void FitToWindowX()
		{
			_impl.FitToWindowX(null);
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Fit Y-axis of all graphs to window.
		/// </summary>
		public void FitToWindowY()
		{
			_impl.FitToWindowY(null);
			RedrawWithoutDataUpdate();
		}
		/// <summary>
		/// Fit all graphs to data_rect.
		/// </summary>
		public void FitToWindow(RectD data_rect)
		{
			_impl.FitToWindow(data_rect);
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Fit X axis of all graphs to data_rect.
		/// </summary>
		public void FitToWindowX(RectD data_rect)
		{
			_impl.FitToWindowX(data_rect);
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Fit selected graph to data_rect.
		/// </summary>
		public void FitToWindowY(RectD data_rect, int axis_index)
		{
			// An axis_index of -1 is what callers pass to fit every axis to its own data.
			_impl.FitToWindowY(data_rect, axis_index);
			RedrawWithoutDataUpdate();
		}
		/// <summary>
		/// Zoom X axis of all graphs.
		/// </summary>
		/// <param name="mult">zoom value</param>
		public void ApplyXZoom(double mult)
		{
			_impl.ApplyXZoom(mult);
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Zoom X axis of all graphs.
		/// </summary>
		/// <param name="mult">zoom value</param>
		public void ApplyXZoom(double mult, int zoom_center)
		{
			_impl.ApplyXZoom(mult, zoom_center);
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Zooms only yAxis around screen position zoom_center.
		/// </summary>
		public void ApplyYZoom(double mult, int zoom_center, Axis yAxis)
		{
			yAxis.ZoomView(mult, zoom_center);
			RedrawWithoutDataUpdate();
		}
		public void ApplyYZoom(double mult, int zoom_center)
		{
			foreach( Axis axis in VisibleAxes )
			{
				axis.ZoomView(mult, zoom_center);
			}
			RedrawWithoutDataUpdate();
		}
		#endregion
		/// <summary>
		/// Gives every other visible axis whose Units string is exactly the same the value range
		/// the reference axis shows between screen positions 0 and its Length.
		/// </summary>
		public void AlignSameUnitsAxesTo(int axis_index)
		{
			Axis refaxis = _impl.Axes.Items[axis_index];
			string units = refaxis.Units;

			int st = 0;
			int en = refaxis.Length;
			double val1 = refaxis.ScreenToValue(st);
			double val2 = refaxis.ScreenToValue(en);

			foreach( Axis axis in _impl.Axes.FindAll(delegate(Axis axis) { return axis.Visible && String.CompareOrdinal(units, axis.Units) == 0; }) )
			{
				if( axis == refaxis )
					continue;
				axis.SetView(val1, val2, st, en);
			}
			RedrawWithoutDataUpdate();
		}
		/// <summary>
		/// Takes the visible axis with the smallest grid step as reference, rescales each other
		/// axis by the ratio of the steps around the centre of its data, then scrolls it so its
		/// nearest tick lands on the reference's middle tick. Example: reference step 5 and another
		/// axis with step 20 give a zoom factor of 5/20 = 0.25. The reference axis itself is not
		/// changed.
		/// </summary>
		public void AlignAxesToGrid()
		{
			List<Axis> axes = VisibleAxes;
			Axis refAxis = null;
			double minGrid = Double.MaxValue;
			foreach( Axis axis in axes )
			{
				if( minGrid > axis.GridSize )
				{
					minGrid = axis.GridSize;
					refAxis = axis;
				}
			}
			if( refAxis == null )
				return;
			IList<Axis.ScaleTick> ticks = refAxis.GridTicks;
			if( ticks.Count == 0 )
				return;
			// The middle tick of the reference axis is the alignment target.
			Axis.ScaleTick refGridTick = ticks[ticks.Count / 2];

			axes.Remove(refAxis);
			foreach( Axis axis in axes )
			{
				double center;
				RectD rect = axis.WorldRect;
				// The zoom centre is the middle of the world rectangle if its height is valid,
				// else of the axis range, else of MinValue and MaxValue.
				if( rect != null && Check.Valid(rect.Height) )
				{
					center = (rect.Bottom + rect.Top) / 2;
				}
				else
				{
					RangeD range = axis.Range;
					if( range != null && Check.Valid(range.Length) )
						center = (range.Min + range.Max) / 2;
					else
						center = (axis.MinValue + axis.MaxValue) / 2;
				}
				axis.ZoomView(minGrid / axis.GridSize, axis.ValueToScreen(center));
				// The scale is recomputed so GridTicks reflect the new zoom before ticks are
				// compared.
				axis.UpdateScale();

				// Keeps the tick distance with the smallest size, sign included; distances -7 and
				// 4 give 4.
				double bestDist = Double.MaxValue;
				foreach( Axis.ScaleTick ourTick in axis.GridTicks )
				{
					double dist = ourTick.Position - refGridTick.Position;
					if( Math.Abs(bestDist) > Math.Abs(dist) )
						bestDist = dist;
				}
				if( bestDist != 0 )
					axis.ScrollView(bestDist);
			}
			RedrawWithoutDataUpdate();
		}
		
		#region X axis track
		/// <summary>
		/// Whether to track X axis (track latest data).
		/// </summary>
		[Category("Graph Track"), Description("Enable track by X-axis (track new graph data)."), DefaultValue(true)]
		public bool TrackX
		{
			get { return _impl.TrackX; }
			set { _impl.TrackX = value; }
		}
		/// <summary>
		/// Whether to track y axes (track data in axes views).
		/// </summary>
		[Category("Graph Track"), Description("Enable track by Y-axes (track graph data range)."), DefaultValue(true)]
		public bool TrackY
		{
			get { return _impl.TrackY; }
			set { _impl.TrackY = value; }
		}
		/// <summary>
		/// Default X axis range.
		/// </summary>
		[Category("Graph Track"), Description("Default X-axis range (zoom until defined range is reached, then scroll)."), DefaultValue(0d)]
		public double XRangeToTrack
		{
			// Reports 0 when the X axis has no AxisTimeTracker; setting is then ignored.
			get
			{
				var tracker = _impl.XAxis.Tracker as AxisTimeTracker;
				if( tracker == null )
					return 0;
				return tracker.TrackRange;
			}
			set
			{
				var tracker = _impl.XAxis.Tracker as AxisTimeTracker;
				if( tracker != null )
					tracker.TrackRange = value;
			}
		}
		#endregion

		#region Draw
		/// <summary>
		/// Announces new data from any thread. The first notice sets the pending flag and later
		/// ones return until it is drawn. With deferred updating off, a tick is posted to the UI
		/// thread to draw at once; otherwise the timer draws it on its next tick.
		/// </summary>
		public void DataChanged()
		{
			if( Disposing || IsDisposed )
				return;

			if( _dataChanged_Deferred )
				return;

			
			_dataChanged_Deferred = true;
			if( !_deferDataUpdate )
			{
				_asyncDispatcher.CallAsync(() => { _TmrDeferredUpdate_Tick(null, null); });
			}
		}
		/// <summary>
		/// Request draw from non-GUI thread.
		/// </summary>
		public void DataChangedForceRedraw()
		{
			// Nothing happens before the window handle exists, since Invoke needs it.
			if( Disposing || IsDisposed || !IsHandleCreated )
				return;

			if( InvokeRequired )
			{
				try
				{
					// Runs this method again on the UI thread and waits; disposal during that call
					// is ignored.
					this.Invoke((MethodInvoker)DataChangedForceRedraw);
				}
				catch( ObjectDisposedException ) {}
				return;
			}

			_UpdateDataOnViewAreaChange();
			// Refresh paints at once instead of waiting for the next paint message.
			Refresh();
		}
		/// <summary>
		/// Redraws the graph panel only: no label rebuild and no data reload.
		/// </summary>
		public void RedrawWithoutDataUpdate()
		{
			_Redraw(true, false, false);
		}
		/// <summary>
		/// Central redraw request. updateData clears the pending flag, tells _impl that data
		/// changed and forces the graph caches to be rebuilt; graphPanel marks the graph for
		/// drawing; updateXAxisLabels forces an X label rebuild. Invalidate(false) then schedules
		/// the control paint that reads these flags, and PictureRedrawn fires right away, before
		/// that paint runs.
		/// </summary>
		private void _Redraw(bool graphPanel, bool updateXAxisLabels, bool updateData)
		{
			if( IsDisposed || Disposing )
				return;

			if( updateData )
			{
				_dataChanged_Deferred = false;
				_impl.DataUpdated();
				_dataChanged_graphPanel = true;
			}
			if( graphPanel )
				_needRepaint_graphPanel = true;
			if( updateXAxisLabels )
				_dataChanged_xAxisPanel = true;
			Invalidate(false);

			if( PictureRedrawn != null )
				PictureRedrawn();
		}
		/// <summary>
		/// Set by _Redraw and cleared by the paint once the graph has been drawn with a successful
		/// cache request.
		/// </summary>
		volatile bool _needRepaint_graphPanel = true;
		public delegate void AbstractEvent();
		/// <summary>
		/// Public delegate called after every _Redraw request.
		/// </summary>
		public AbstractEvent PictureRedrawn;
		private void _UpdateDataOnViewAreaChange()
		{
			_Redraw(true, true, true);
		}
		/// <summary>
		/// Used after changes that can add or remove visible axes.
		/// </summary>
		public void RefreshYAxes()
		{
			UpdateLayout();
			_yAxes_Arrange();
			_UpdateDataOnViewAreaChange();
		}

		#endregion

		#region Deferred Draw
		/// <summary>
		/// Try to draw changed data not more often than defined in DeferDataUpdateInterval.
		/// </summary>
		[Category("Graph Track"), Description("Enable deferred draw. Used to decrease CPU usage at high update rates."), DefaultValue(true)]
		public bool DeferDataUpdate
		{
			get { return _deferDataUpdate; }
			set { _deferDataUpdate = value; }
		}
		/// <summary>
		/// Time in miliseconds to wait for deferred draw.
		/// </summary>
		[Category("Graph Track"), Description("Time interval for deferred draw."), DefaultValue(1000)]
		public int DeferDataUpdateInterval
		{
			// Timer interval in milliseconds; the control creates the timer with 500.
			get { return _tmrDeferredUpdate.Interval; }
			set { _tmrDeferredUpdate.Interval = value; }
		}
		private bool _deferDataUpdate = true;
		/// <summary>
		/// Timer tick, also posted directly by DataChanged: redraws with a data update only when
		/// data is pending.
		/// </summary>
		private void _TmrDeferredUpdate_Tick(object sender, EventArgs e)
		{
			if( Disposing || IsDisposed )
				return;

			if( _dataChanged_Deferred )
			{
				_UpdateDataOnViewAreaChange();
			}
		}
		#endregion

		#region YAxes-Header move and zoom
		/// <summary>
		/// Sizes the Y-axes side of the split: all visible axes side by side, but at most half the
		/// split container, and the left panel collapses if not even one axis fits. Example:
		/// 60-pixel axes, 3 axes, 300-pixel container give min(180, 150) = 150, so the panel is 150
		/// wide and the Y scroller reaches the rest. modified reports whether the collapse state or
		/// splitter distance changed.
		/// </summary>
		private void UpdateSplitter(out bool modified)
		{
			int nAxes = VisibleAxesCount;
			int unitWidth = _impl.GetYAxisWidth(_yAxesPanel.DrawBuffer);
			int widthAll = unitWidth * nAxes;
			int halfWidth = _splitContainer.Width / 2;
			int newwidth = Math.Min(widthAll, halfWidth);
			bool panelHiddenNew = newwidth < unitWidth;
			modified = false;
			if( _splitContainer.Panel1Collapsed != panelHiddenNew )
			{
				_splitContainer.Panel1Collapsed = panelHiddenNew;
				modified = true;
			}
			if( _splitContainer.SplitterDistance != newwidth && !panelHiddenNew )
			{
				// The container background takes the inactive Y-axis colour before the splitter
				// moves.
				_splitContainer.BackColor = _impl._yAxisBackBrushInactive.Info.Color;
				_splitContainer.SplitterDistance = newwidth;
				modified = true;
			}
		}
		/// <summary>
		/// Keys pressed on the split container drive the chart. The splitter is fixed for arrow
		/// keys, so they scroll the chart instead of moving the splitter; any mouse move frees it
		/// again.
		/// </summary>
		private void _SplitContainer_KeyDown(object sender, KeyEventArgs e)
		{
			_GraphControl_KeyDown(sender, e);
			e.Handled = true;
			_splitContainer.IsSplitterFixed =
				e.KeyCode == Keys.Left ||
				e.KeyCode == Keys.Right ||
				e.KeyCode == Keys.Up ||
				e.KeyCode == Keys.Down;
		}
		private void _SplitContainer_MouseMove(object sender, MouseEventArgs e)
		{
			_splitContainer.IsSplitterFixed = false;
		}
		private void _splitContainer_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			_yAxes_Arrange();
		}
		/// <summary>
		/// Any resize of the split container fits the split to the axes again, as does a
		/// double-click.
		/// </summary>
		private void _splitContainer_Resize(object sender, EventArgs e)
		{
			_yAxes_Arrange();
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Marker.GroupingType MarkerGroupingType
		{
			get { return _impl.MarkerGroupingType; }
			set { _impl.MarkerGroupingType = value; }
		}


		#region Y Header
		[Category("Graph Axes"), Description("Show Y-axes header."), DefaultValue(true)]
		public bool ShowHeader
		{
			// False when there is no header.
			get { return Header != null && Header.Visible; }
			set
			{
				if( Header != null )
				{
					Header.Visible = value;
				}
			}
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public HeaderTool Header { get { return _impl.Header; } }
		/// <summary>
		/// Click in the Y head: with the header visible, a click on the graph image of an axis
		/// column makes that axis's first visible graph active and offers a colour change.
		/// </summary>
		private void _yHeadPanel_MouseDown(object sender, MouseEventArgs e)
		{
			if( !_impl.Header.Visible )
				return;
			Axis axis;
			if( !TryFindYAxis(e.X, out axis) )
				return;
			int w = _impl.GetYAxisWidth(_yAxesPanel.DrawBuffer, _yAxesPanel.Width);
			// Column rectangle from the axis's visible index and the width per axis.
			Rectangle yHeadR = new Rectangle(w * axis.IndexVisible, 0, w, _yHeadPanel.Height);
			Rectangle yHeadRGraph = _impl.GetGraphImageRect(axis, yHeadR, AnchorXY.CenterTop);
			if( yHeadRGraph.Contains(e.Location) )
			{
				_impl.Graphs.ActiveItem = axis.VisibleGraphs[0];
				_ShowColorPicker(axis, e.Location);
			}
		}
		#endregion
		/// <summary>
		/// Refreshes toolstrip state and split width; the Y scroller is updated only when the split
		/// was left unchanged.
		/// </summary>
		private void _yAxes_Arrange()
		{
			_UpdateToolStripState();
			bool modified;
			UpdateSplitter(out modified);
			if( modified )
				return;
			_yAxesScroll.UpdateState();
		}
		/// <summary>
		/// Asks _impl to split the Y axes and redraws without reloading data.
		/// </summary>
		public void SplitYAxes()
		{
			_impl.SplitYAxes();
			RedrawWithoutDataUpdate();
		}
		/// <summary>
		/// Clears the hovered-axis mark and redraws the Y axes at once.
		/// </summary>
		private void _yAxesPanel_MouseLeave(object sender, EventArgs e)
		{
			_impl.MouseHoverYAxis = null;
			_impl.DrawYAxes(_yAxesPanel.DrawBuffer, _yAxesPanel.ClientRectangle);
			_yAxesPanel.Refresh();
		}
		/// <summary>
		/// Press on the Y-axes strip. The zero-level arrow toggles the axis's zero line; beside the
		/// graph the axis's first graph becomes active and the left button starts a vertical pan,
		/// the right a range selection, both capturing the mouse; below the graph, with the header
		/// hidden, a click on a graph image offers a colour change.
		/// </summary>
		private void _yAxesPanel_MouseDown(object sender, MouseEventArgs e)
		{
			// Focus moves to the split container so keys work after a click.
			_splitContainer.Focus();
			_mouseDown = e.Location;
			Axis axis;
			if( !TryFindYAxis(e.X, out axis) )
				return;

			// Within 2 pixels of the zero arrow counts as a hit.
			if( axis != null && axis.IsMouseOverZeroArrow(e.Y, 2) )
			{
				axis.ShowZeroLevel = !axis.ShowZeroLevel;
				RedrawWithoutDataUpdate();
				return;
			}

			if( e.Y < _graphPanel.Height )
			{
				_impl.Graphs.ActiveItem = axis.VisibleGraphs[0];
				if( (e.Button & MouseButtons.Left) == MouseButtons.Left )
				{
					_yAxesPanel.Cursor = Cursors.Hand;
					_yAxesPanel.Capture = true;
					_LButton = true;
				}
				else if( (e.Button & MouseButtons.Right) == MouseButtons.Right )
				{
					_yAxesPanel.Cursor = Cursors.SizeNS;
					_yAxesPanel.Capture = true;
					_RButton = true;
				}
			}
			else if( !_impl.Header.Visible )
			{
				int w = _impl.GetYAxisWidth(_yAxesPanel.DrawBuffer, _yAxesPanel.Width);
				Rectangle yR = new Rectangle(w * axis.IndexVisible, _graphPanel.Height,
					w, _yAxesPanel.Height - _yHeadPanel.Height);
				// The strip can be scrolled sideways, so the column rectangle is shifted back by
				// the scroll value.
				yR.Offset(-_yAxesScroll.Value, 0);
				Rectangle yRGraph = _impl.GetGraphImageRect(axis, yR, AnchorXY.CenterTop);
				if( yRGraph.Contains(e.Location) )
				{
					_impl.Graphs.ActiveItem = axis.VisibleGraphs[0];
					_ShowColorPicker(axis, e.Location);
				}
			}
		}
		/// <summary>
		/// Without capture it updates the hovered-axis mark (header hidden only), the tooltip and
		/// the cursor: beside the graph the tooltip is the value under the pointer snapped to a
		/// nearby scale tick plus units, below it the axis label when a labels source exists. With
		/// the left button captured it pans the active graph's axis; with the right it draws a
		/// full-width selection band once the drag exceeds 3 pixels.
		/// </summary>
		private void _yAxesPanel_MouseMove(object sender, MouseEventArgs e)
		{
			if( _lastMouseLocation == e.Location )
				return;
			_lastMouseLocation = e.Location;
			_selection = Rectangle.Empty;
			if( !_yAxesPanel.Capture )
			{
				Axis axis;
				TryFindYAxis(e.X, out axis);
				if( !_impl.Header.Visible && _impl.MouseHoverYAxis != axis )
				{
					_impl.MouseHoverYAxis = axis;
					_impl.DrawYAxes(_yAxesPanel.DrawBuffer, _yAxesPanel.ClientRectangle);
					_yAxesPanel.Refresh();
				}

				if( axis == null )
					_toolTipText = null;
				else if( e.Y < _graphPanel.Height )
				{
					double value1 = axis.ScreenToValue(e.Y);
					double value2;
					if( axis.FindScaleTickValueAt(value1, 2, out value2) )
						value1 = value2;
					_toolTipText = axis.FormatValueByView(value1) + axis.Units;
				}
				else if( _impl.YAxesLabelsSource != null )
					_toolTipText = axis.Label;
				_toolTip.SetToolTip(_yAxesPanel, _toolTipText);
				_toolTip.Active = !String.IsNullOrEmpty(_toolTipText);

				_yAxesPanel.Cursor = (axis != null && axis.IsMouseOverZeroArrow(e.Y, 2)) ? Cursors.Hand : Cursors.Default;
			}
			else if( _LButton )
			{
				if( _impl.Graphs.ActiveItem != null )
					ScrollByY(_mouseDown.Y - e.Location.Y, _impl.Graphs.ActiveItem.Axis);
				_mouseDown = e.Location;
			}
			else if( _RButton )
			{
				if( Math.Abs(e.Location.Y - _mouseDown.Y) > 3 )
				{
					if( _yAxesPanel.ClientRectangle.Contains(e.Location) )
					{
						_selection = new Rectangle(0, Math.Min(e.Location.Y, _mouseDown.Y),
							_graphPanel.Width + 1, Math.Abs(e.Location.Y - _mouseDown.Y));
						RedrawWithoutDataUpdate();
					}
				}
			}
		}
		/// <summary>
		/// Release: a right drag of more than 3 pixels fits the active axis to the selected band,
		/// whose bottom and top screen edges give the lower and upper value; a right click without
		/// drag opens the Y menu. Both button flags reset in every case.
		/// </summary>
		private void _yAxesPanel_MouseUp(object sender, MouseEventArgs e)
		{
			if( _yAxesPanel.Capture )
			{
				if( _yAxesPanel.ClientRectangle.Contains(e.Location) )
				{
					if( Math.Abs(e.Location.Y - _mouseDown.Y) > 3 )
					{
						Axis axis = (_impl.Graphs.ActiveItem != null) ? _impl.Graphs.ActiveItem.Axis : null;
						if( _RButton && axis != null )
						{
							RectD selRect = new RectD(0, 0, axis.ScreenToValue(_selection.Bottom), axis.ScreenToValue(_selection.Top));
							FitToWindowY(selRect, axis.Index);
						}
					}
					else if( (e.Button & MouseButtons.Right) != 0 )
						_yMenu.Show(_yAxesPanel.PointToScreen(e.Location));
				}
				_yAxesPanel.Capture = false;
			}
			_RButton = false;
			_LButton = false;
		}
		/// <summary>
		/// Losing capture ends the gesture and removes any leftover selection band.
		/// </summary>
		private void _yAxesPanel_MouseCaptureChanged(object sender, EventArgs e)
		{
			_yAxesPanel.Cursor = _LButton && _yAxesPanel.Capture ? Cursors.SizeNS : Cursors.Default;
			if( !_yAxesPanel.Capture )
			{
				_LButton = false;
				_RButton = false;
				if( !_selection.IsEmpty )
				{
					_selection = Rectangle.Empty;
					RedrawWithoutDataUpdate();
				}
			}
		}
		private void _yAxesPanel_Resize(object sender, EventArgs e)
		{
			_yAxesScroll.UpdateState();
			Invalidate(false);
		}
		/// <summary>
		/// Double-click beside the graph fits the active axis (left button); below the graph it
		/// fits every axis to its own data.
		/// </summary>
		private void _yAxesPanel_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if( e.Y < _graphPanel.Height )
			{
				Axis activeAxis = (_impl.Graphs.ActiveItem != null) ? _impl.Graphs.ActiveItem.Axis : null;
				if( e.Button == MouseButtons.Left && activeAxis != null )
					FitToWindowY(null, activeAxis.Index);
			}
			else FitToWindowY(null, -1);
		}
		private void _yAxesMenu_FitYAxis_Click(object sender, EventArgs e)
		{
			Axis axis = (_impl.Graphs.ActiveItem != null) ? _impl.Graphs.ActiveItem.Axis : null;
			if( axis != null )
				FitToWindowY(null, axis.Index);
		}
		private void _yAxesMenu_FitToScreen_Click(object sender, EventArgs e)
		{
			FitToWindowY();
		}
		private void _yAxesMenu_FitAllYAxes_Click(object sender, EventArgs e)
		{
			FitToWindowY(null, -1);
		}
		private void _yAxesMenu_AlignYAxes_Click(object sender, EventArgs e)
		{
			Axis activeAxis = (_impl.Graphs.ActiveItem != null) ? _impl.Graphs.ActiveItem.Axis : null;
			if( activeAxis != null )
				AlignSameUnitsAxesTo(activeAxis.Index);
		}
		private void _yAxesMenu_AlignYAxesToGrid_Click(object sender, EventArgs e)
		{
			AlignAxesToGrid();
		}
		private void _yAxesMenu_SplitAllAxes_Click(object sender, EventArgs e)
		{
			SplitYAxes();
		}
		/// <summary>
		/// Lets the user pick a colour; only a real change sets the graph colour, raises
		/// GraphColorChanged and redraws. Cancel or the same colour do nothing.
		/// </summary>
		private void _ShowColorPicker(GraphWrapper graph)
		{
			_colorDialog.Color = graph.Color;
			if( _colorDialog.ShowDialog(Parent) != DialogResult.OK )
				return;
			if( graph.Color == _colorDialog.Color )
				return;
			graph.Color = _colorDialog.Color;
			if( GraphColorChanged != null )
				GraphColorChanged(this, new GraphChangedEventArgs(graph.Graph, graph.Index));
			RedrawWithoutDataUpdate();
		}
		/// <summary>
		/// One visible graph on the axis opens the colour dialog directly; several show a menu of
		/// graphs written in their colours, and picking one opens the dialog for it.
		/// </summary>
		private void _ShowColorPicker(Axis axis, Point mouseLocation)
		{
			List<GraphWrapper> viswrappers = axis.VisibleGraphs;
			if( viswrappers.Count == 1 )
			{
				_ShowColorPicker(viswrappers[0]);
				return;
			}
			MenuBuilder.DestroyMenu(_contextMenu, false);
			List<MenuBuilder.ItemInfo> items = new List<MenuBuilder.ItemInfo>(viswrappers.Count);
			foreach( GraphWrapper wrapper in viswrappers )
			{
				MenuBuilder.ItemInfo itm = new MenuBuilder.ItemInfo(wrapper, wrapper.Graph.ToString(), "", false) {
					BackColor = _impl.GraphBackBrush.Color, ForeColor = wrapper.Color
				};
				items.Add(itm);
			}
			MenuBuilder menublder = new MenuBuilder(items, true);
			menublder.OnItemStateChanged += _contextMenu_OnItemStateChanged;
			menublder.AppendMenuItemsTo(_contextMenu);
			_contextMenu.Show(_yAxesPanel.PointToScreen(mouseLocation));
		}
		private void _contextMenu_OnItemStateChanged(MenuBuilder.ItemInfo itemInfo)
		{
			if( itemInfo.Tag == null )
				return;
			// The menu is closed first and the dialog is posted to the UI queue, so it opens after
			// the menu has gone.
			_contextMenu.Close();
			GraphWrapper gw = itemInfo.Tag as GraphWrapper;
			if( gw != null )
				_asyncDispatcher.CallAsync(() => { _ShowColorPicker(gw); }, true);
		}
		/// <summary>
		/// Maps an x position in the Y-axes strip to a visible axis using equal column widths and
		/// the strip's scroll offset. Example: width 60, scroll 50, x 130 give (130 + 50) / 60 = 3,
		/// the fourth visible axis. Returns false outside the strip, with no axes, or past the last
		/// column.
		/// </summary>
		private bool TryFindYAxis(int x, out Axis axis)
		{
			axis = null;
			if( x < 0 || x >= _yAxesPanel.Width )
				return false;
			List<Axis> visibles = _impl.Axes.VisibleItems;
			if( visibles.Count == 0 )
				return false;
			int w = _impl.GetYAxisWidth(_yAxesPanel.DrawBuffer, _yAxesPanel.Width);
			int idx = (x + _yAxesScroll.Value) / w;
			if( idx < 0 || idx >= visibles.Count )
				return false;
			axis = visibles[idx];
			return true;
		}
		#endregion

		#region YAxes Scroll
		private void InitializeYAxesScroll()
		{
			// The Y scroller moves the head and axes panels together over _impl's axes.
			_yAxesScroll.AttachTo(_impl, _yHeadPanel, _yAxesPanel);
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ShowScrollers
		{
			get{return _yAxesScroll.Visible;}
			// One flag shows or hides both scrollers; layout then adds or removes their rows.
			set { _xAxisScroll.Visible = _yAxesScroll.Visible = value; UpdateLayout(); }
		}

		#endregion

		#region Grid

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public GraphGrid Grid { get { return _impl.Grid; } }

		#endregion
		/// <summary>
		/// Hooks that see graph-panel mouse events before the built-in handling; setting Handled on
		/// mouse down hands the whole gesture to them.
		/// </summary>
		public delegate void OnGraphPanelMouseEvent(MouseEventArgs e, ref bool Handled);
		public event OnGraphPanelMouseEvent GraphPanelMouseDown;
		public event OnGraphPanelMouseEvent GraphPanelMouseMove;
		public event OnGraphPanelMouseEvent GraphPanelMouseUp;
		#region Graph panel

		private void _GraphPanel_Resize(object sender, EventArgs e)
		{
			// A panel of zero width or height is ignored, so the view is never sized to nothing.
			if( _graphPanel.ClientSize.Width == 0 || _graphPanel.ClientSize.Height == 0 )
				return;
			_impl.ViewAreaResize(_graphPanel.ClientSize);
			_UpdateDataOnViewAreaChange();
		}
		/// <summary>
		/// Press on the graph: external handlers go first; otherwise the left or right button is
		/// recorded with the press point and the mouse is captured so the drag continues outside
		/// the panel.
		/// </summary>
		private void _GraphPanel_MouseDown(object sender, MouseEventArgs e)
		{
			_ExternalMouseEventHandler = false;
			_splitContainer.Focus();
			if( GraphPanelMouseDown != null )
			{
				bool eR = false;
				GraphPanelMouseDown(e, ref eR);
				if( eR )
				{
					_ExternalMouseEventHandler = true;
					_graphPanel.Capture = true;
					return;
				}
			}
			if( (e.Button & MouseButtons.Left) == MouseButtons.Left )
			{
				_LButton = true;
				_graphPanel.Capture = true;
				_mouseDown = e.Location;
			}
			else if( (e.Button & MouseButtons.Right) == MouseButtons.Right )
			{
				_RButton = true;
				_graphPanel.Capture = true;
				_mouseDown = e.Location;
			}
		}
		/// <summary>
		/// Pointer logic for the graph panel. Without capture it finds what lies under the pointer
		/// in priority order: a static marker, the nearest graph point (dot plus tooltip), the
		/// sight line within 3 pixels, then the nearest measure-tool cursor. In a left drag it
		/// moves what was found at press time: re-anchors the marker, moves the sight point, drags
		/// the tool cursor, or else pans both axes; in a right drag it draws the selection. The
		/// tooltip is replaced only when its text changes.
		/// </summary>
		private void _GraphPanel_MouseMove(object sender, MouseEventArgs e)
		{
			if( _lastMouseLocation == e.Location )
				return;
			_lastMouseLocation = e.Location;
			if( GraphPanelMouseMove != null )
			{
				bool ex = false;
				GraphPanelMouseMove(e, ref ex);
				// An external handler owns the gesture or took this move, so built-in handling
				// stops.
				if( ex || _ExternalMouseEventHandler )
					return;
			}
			// Once true the drag flag stays set until capture ends; starting on a tool cursor or
			// the sight line counts as a drag at once.
			if( !_mouseDrag && _graphPanel.Capture )
				_mouseDrag = _xMeasTool != null ||
				             _mouseHoverSight ||
				             Math.Abs(e.Location.X - _mouseDown.X) > 5 ||
				             Math.Abs(e.Location.Y - _mouseDown.Y) > 5;

			// The old dot area is invalidated before the position is worked out again.
			_InvalidateMarkerArea(_toolTipMarkerPoint);
			_toolTipMarkerPoint = new Point(-1, -1);

			Cursor cursor = Cursors.Default;
			string toolTipText = null;

			_selection = Rectangle.Empty;
			if( !_graphPanel.Capture )
			{
				_mouseHoverMarker = _impl.FindMarker(_graphPanel.DrawBuffer, e.Location, out _markerInfo);
				if( _mouseHoverMarker != null )
					cursor = Cursors.Hand;
				if( _mouseHoverMarker == null && _FindNearestMarker(e.Location) )
				{
					// A point at a discontinuity cannot be shown, so the cursor point is dropped.
					if( PointD.IsDiscontinuity(_markerPos.Position) )
						_markerPos = null;
					else
					{
						toolTipText = _markerPos.Text;
						// The dot position is converted from data values to pixels through the X
						// axis and the graph's own Y axis.
						_toolTipMarkerPoint.X = (int)Math.Floor(_impl.XAxis.ValueToScreen(_markerPos.Position.X));
						_toolTipMarkerPoint.Y = (int)Math.Floor(_markerPos.ConnectedGraph.Axis.ValueToScreen(_markerPos.Position.Y));
						_InvalidateMarkerArea(_toolTipMarkerPoint);
					}
				}
				else if( _markerPos != null )
				{
					// No point near the pointer any more, so the cursor's removal is announced.
					if( CursorRemoved != null )
						CursorRemoved();
					_markerPos = null;
				}

				_mouseHoverSight = false;
				// The sight line is tested only when no marker and no cursor point were found.
				if( _mouseHoverMarker == null && _markerPos == null && _impl.SightPointAvailable && _impl.ShowSightPoint )
				{
					double X = _impl.XAxis.ValueToScreen(_impl.SightPoint);
					_mouseHoverSight = _impl.SightPointDefined && Math.Abs(e.X - X) < 3;
					if( _mouseHoverSight )
					{
						toolTipText = _impl.XAxis.Name + "=" + _impl.XAxis.FormatValue(_impl.SightPoint, null);
						cursor = Cursors.VSplit;
					}
				}

				_xMeasTool = null;
				_xMeasToolCursor = Double.NaN;
				// Among expanded tools the cursor closest to the pointer value wins; if that tool
				// is disabled its value still shows in the tooltip, but it cannot be dragged.
				if( _mouseHoverMarker == null && !_mouseHoverSight && _markerPos == null )
				{
					double across = _impl.XAxis.ScreenToValue(e.X);
					IList<AxisMeasureTool> tools = _impl.XAxis.MeasTools;
					for( int i = 0; i < tools.Count; i++ )
					{
						double cross;
						if( tools[i].Collapsed )
							continue;
						// Uses the same tolerance argument 2 as the tick searches elsewhere.
						if( tools[i].FindCursorAt(across, 2, out cross) )
							if( Double.IsNaN(_xMeasToolCursor) ||
								Math.Abs(_xMeasToolCursor - across) > Math.Abs(cross - across) )
							{
								_xMeasTool = tools[i];
								_xMeasToolCursor = cross;
							}
					}
					if( _xMeasTool != null && !_xMeasTool.Enabled )
						_xMeasTool = null;
					if( !Double.IsNaN(_xMeasToolCursor) )
					{
						toolTipText = _impl.XAxis.Name + "=" + _impl.XAxis.FormatValue(_xMeasToolCursor, null);
						if( _xMeasTool != null )
							cursor = Cursors.VSplit;
					}
				}
			}
			else if( _mouseDrag )
			{
				if( _LButton )
				{
					if( _mouseHoverMarker != null )
					{
						AnchorXY anchor;
						// The anchor changes only when the drag crosses to another side of the
						// marker; the press point then shifts by the text box movement so the next
						// step compares against the new layout.
						if( _GetDraggedMarkerAnchor(e.Location, _mouseDown, out anchor) &&
							_mouseHoverMarker.Anchor != anchor )
						{
							Rectangle oldTextRect = _markerInfo.TextRect;
							_mouseHoverMarker.Anchor = anchor;
							_mouseDown.X += (_markerInfo.TextRect.X - oldTextRect.X);
							_mouseDown.Y += (_markerInfo.TextRect.Y - oldTextRect.Y);
							RedrawWithoutDataUpdate();
						}
					}
					else if( _mouseHoverSight )
					{
						double value = _impl.XAxis.ScreenToValue(e.X);
						// The sight point is rounded to the axis precision and snapped to a scale
						// tick in reach.
						value = Math.Round(value, _impl.XAxis.PrecisionDecimals);
						var val2 = value;
						if( _impl.XAxis.FindScaleTickValueAt(value, 2, out val2) )
						{
							value = val2;
						}
						SightPoint = value;

						toolTipText = _impl.XAxis.Name + "=" + _impl.XAxis.FormatValue(value, null);
						cursor = Cursors.VSplit;
					}
					else if( _xMeasTool != null )
					{
						// The first move starts the drag at the hovered cursor value; MoveDragTo
						// may adjust the value, and the tooltip shows the adjusted one.
						if( !_xMeasTool.DragMode )
							_xMeasTool.BeginDrag(_xMeasToolCursor);
						double value = _impl.XAxis.ScreenToValue(e.X);
						_xMeasTool.MoveDragTo(ref value);
						RedrawWithoutDataUpdate();
						toolTipText = _impl.XAxis.Name + "=" + _impl.XAxis.FormatValue(value, null);
						cursor = Cursors.VSplit;
					}
					else
					{
						// Pans by the distance since the last move in both directions.
						ScrollByX((_mouseDown.X - e.Location.X));
						ScrollByY(_mouseDown.Y - e.Location.Y);
						_mouseDown = e.Location;
					}
				}
				else if( _RButton )
				{
					if( _graphPanel.ClientRectangle.Contains(e.Location) )
					{
						_selection = new Rectangle(Math.Min(e.X, _mouseDown.X), Math.Min(e.Y, _mouseDown.Y),
							Math.Abs(e.X - _mouseDown.X + 1), Math.Abs(e.Y - _mouseDown.Y + 1));
						RedrawWithoutDataUpdate();
					}
					// Returns before the tooltip and cursor update, so they stay as they were
					// during the selection.
					return;
				}
			}

			if( String.Compare(_toolTipText, toolTipText, StringComparison.Ordinal) != 0 )
			{
				_toolTipText = toolTipText;
				_toolTip.SetToolTip(_graphPanel, _toolTipText);
				_toolTip.Active = !String.IsNullOrEmpty(_toolTipText);
			}
			_graphPanel.Cursor = cursor;
		}
		/// <summary>
		/// Release on the graph: an external gesture goes to GraphPanelMouseUp; a right drag zooms
		/// to the selection; a left drag ends a tool-cursor drag; a left click adds a marker at the
		/// cursor point or sets the sight point; a right click removes a tool cursor, the sight
		/// point or a marker. Capture is then released, which resets the gesture state.
		/// </summary>
		private void _GraphPanel_MouseUp(object sender, MouseEventArgs e)
		{
			if( _ExternalMouseEventHandler )
			{
				_ExternalMouseEventHandler = false;
				if( GraphPanelMouseUp != null )
				{
					bool eR = false;
					GraphPanelMouseUp(e, ref eR);
				}
				_graphPanel.Capture = false;
				return;
			}
			if( _RButton && _mouseDrag )
			{
				if( _graphPanel.ClientRectangle.Contains(e.Location) )
				{
					// The screen selection goes to _impl, and the data update follows since the X
					// view may change.
					_impl.FitToWindow(_selection);
					_UpdateDataOnViewAreaChange();
				}
			}
            else if (_LButton && _mouseDrag)
			{
				if( _xMeasTool != null && _xMeasTool.DragMode )
					_xMeasTool.EndDrag();
			}
			else if( _LButton && !_mouseDrag ) // MOUSE CLICK
			{
				if( _MarkersMode == MarkersModeEnum.AllowManipulate_ShowMarkers && _markerPos != null )
				{
					// LMB - alow to add point marker
					_impl.Graphs.ActiveItem = _markerPos.ConnectedGraph;
					// Marker group from modifiers: Shift gives 1, Ctrl 2, none 0; Shift wins when
					// both are held.
					int markerGroup = 0;
					if( (ModifierKeys & Keys.Shift) == Keys.Shift )
						markerGroup = 1;
					else if( (ModifierKeys & Keys.Control) == Keys.Control )
						markerGroup = 2;

					// No marker is added where one already exists or where the cursor point
					// forbids it.
					if( _impl.FindMarker(_markerPos) == null && !_markerPos.ForbidStaticMarkerCreation )
					{
						Marker newmrk = new Marker(_markerPos.Position, _markerPos.Text, _markerPos.Anchor, markerGroup, _impl.Theme);
						// MarkerAdding may replace the marker or set it to null to cancel; the
						// stored position then follows the marker's own X and Y.
						if( MarkerAdding != null )
							MarkerAdding(_markerPos, markerGroup, ref newmrk) ;
						if( newmrk != null )
						{
							_markerPos.Position = new PointD(newmrk.X, newmrk.Y);
							_markerPos.ConnectedGraph.Graph.Markers.Add(newmrk);
							if( MarkerAdded != null )
								MarkerAdded(_markerPos);
						}
					}
				}
				else if( _impl.SightPointAvailable && _impl.ShowSightPoint )
				{
					// Uses the last pointer position, rounded to axis precision and snapped to a
					// scale tick with tolerance 1.
					double value = _impl.XAxis.ScreenToValue(_lastMouseLocation.X);
					value = Math.Round(value, _impl.XAxis.PrecisionDecimals);
					double val2;
					if( _impl.XAxis.FindScaleTickValueAt(value, 1, out val2) )
					{
						value = val2;
					}
					SightPoint = value;
				}
			}
			else if( _RButton && !_mouseDrag )
			{
				if( _xMeasTool != null )
				{
					_xMeasTool.RemoveCursor(_xMeasToolCursor, 0);
				}
				else if( _mouseHoverSight )
				{
					SightPoint = Double.NaN;
				}
				else if( _MarkersMode == MarkersModeEnum.AllowManipulate_ShowMarkers )
				{
					MarkerPosInfo remMarker = null;
					// First tries the marker at the cursor point on its graph, then any marker hit
					// at the click location.
					if( _markerPos != null )
					{
						_impl.RemoveMarker(_markerPos.ConnectedGraph, _markerPos.Position, out remMarker);
					}
					if( remMarker == null )
						_impl.RemoveMarker(_graphPanel.DrawBuffer, e.Location, out remMarker);
					if( remMarker != null && MarkerRemoved != null )
						MarkerRemoved(remMarker);
				}
			}
			_graphPanel.Capture = false;
			_UpdateMarkerToolTip();
		}
		private void _GraphPanel_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			FitToWindow();
		}
		/// <summary>
		/// Losing capture ends every gesture and redraws to clear a selection.
		/// </summary>
		private void _GraphPanel_MouseCaptureChanged(object sender, EventArgs e)
		{
			if( !_graphPanel.Capture )
			{
				_graphPanel.Cursor = Cursors.Default;
				_LButton = false;
				_RButton = false;
				_mouseDrag = false;
				_selection = Rectangle.Empty;
				RedrawWithoutDataUpdate();
			}
		}
		/// <summary>
		/// Leaving the panel clears hover state, the dot area and the tooltip; _markerPos itself is
		/// left as is.
		/// </summary>
		private void _GraphPanel_MouseLeave(object sender, EventArgs e)
		{
			_mouseHoverMarker = null;
			_mouseHoverSight = false;
			_xMeasTool = null;
			_xMeasToolCursor = Double.NaN;
			_InvalidateMarkerArea(_toolTipMarkerPoint);
			_toolTipMarkerPoint = new Point(-1, -1);
			_toolTipText = null;
			_toolTip.Active = false;
			_toolTip.SetToolTip(_graphPanel, null);
		}
		/// <summary>
		/// Paint of the graph panel. A stale buffer makes it ask for a full control paint instead;
		/// otherwise it copies the buffer, or draws the selection over it, or copies everything
		/// except a small square around the cursor dot and draws the dot there.
		/// </summary>
		private void _GraphPanel_Paint(object sender, PaintEventArgs e)
		{
			// Nothing to paint in an empty clip.
			if( e.Graphics.ClipBounds.Width < 1 || e.Graphics.ClipBounds.Height < 1)
				return;
			lock(this)
			{
				if( _impl.IsDisposed ) return;
				// _painting keeps this from asking for a full paint while one is already running.
				if( !_painting && (_needRepaint_graphPanel || !_graphPanel.IsDrawn) )
				{
					Invalidate();
					Refresh();
					return;
				}

				bool noSelectionRect = _selection.IsEmpty || _selection.Width == 0 || _selection.Height == 0;
				if( _markerPos == null && noSelectionRect )
				{
					_graphPanel.DrawTo(e.Graphics, _graphPanel.ClientRectangle);
					return;
				}

				if( !noSelectionRect )
				{
					_impl.DrawSelection(_graphPanel.DrawBuffer, e.Graphics, _selection);
				}
				else if( _markerPos != null )
				{
					// Example: a dot at (100, 50) gives a 6x6 square at (97, 47); the drawing
					// rectangle moves to (1, 1) inside the part buffer, and the clip square grows
					// to 8x8 at (96, 46) so the ellipse edge fits.
					Rectangle cursorRect = new Rectangle(_toolTipMarkerPoint.X - 3, _toolTipMarkerPoint.Y - 3, 6, 6);
					Rectangle cursorRectR = new Rectangle(cursorRect.Location, cursorRect.Size);
					cursorRectR.Offset(-cursorRectR.Left + 1, -cursorRectR.Top + 1);
					cursorRect.Inflate(1, 1);
					e.Graphics.SetClip(e.ClipRectangle, System.Drawing.Drawing2D.CombineMode.Replace);
					// Everything except the dot square is copied from the buffer; the square is
					// drawn next from a part of the buffer with the dot on top.
					e.Graphics.SetClip(cursorRect, System.Drawing.Drawing2D.CombineMode.Exclude);
					_graphPanel.DrawTo(e.Graphics, _graphPanel.ClientRectangle);
					e.Graphics.ResetClip();

					using( DrawBuffer cursor = _graphPanel.DrawBuffer.GetPart(cursorRect) )
					{
						cursor.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
						cursor.FillEllipse(_markerPos.MarkerBrushOverride ?? _markerPos.ConnectedGraph.Graph.ThemePenToBrush, cursorRectR);
						cursor.DrawEllipse(_impl.GraphBackBrushToPen, cursorRectR);
						cursor.DrawTo(e.Graphics, cursorRect);
					}
				}
			}

		}
		/// <summary>
		/// Invalidates the 9x9 square centred on the dot; negative coordinates mean no dot.
		/// Example: (100, 50) invalidates (96, 46, 9, 9), since 9 / 2 is 4.
		/// </summary>
		private void _InvalidateMarkerArea(Point toolTipMarkerPoint)
		{
			if( toolTipMarkerPoint.X < 0 || toolTipMarkerPoint.Y < 0 )
				return;
			Rectangle r = new Rectangle(toolTipMarkerPoint.X - _toolTipMarkerSize / 2, toolTipMarkerPoint.Y - _toolTipMarkerSize / 2,
				_toolTipMarkerSize, _toolTipMarkerSize);
			_graphPanel.Invalidate(r, false);
		}
		/// <summary>
		/// Works out hover state again after the view moved under a still pointer by replaying a
		/// mouse move at the current pointer position. X is set to -1 so the move is not dropped as
		/// a repeat, and an open tooltip is closed first so it reappears with the new text.
		/// </summary>
		private void _UpdateMarkerToolTip()
		{
			_lastMouseLocation.X = -1;
			Point p = _graphPanel.PointToClient(Cursor.Position);
			if( _graphPanel.ClientRectangle.Contains(p) )
			{
				if( !String.IsNullOrEmpty(_toolTipText) && _toolTip.Active )
				{
					_toolTipText = null;
					_toolTip.Active = false;
				}
				_GraphPanel_MouseMove(_graphPanel, new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
			}
		}
		#endregion

		#region Graph View Layout
		[Category("Graph View"), DefaultValue(0.025)]
		public double GraphBoundRatio
		{
			get{ return _impl.GraphBoundRatio; }
			set{ _impl.GraphBoundRatio = value; }
		}
		/// <summary>
		/// Min size of graph bound (pixels).
		/// </summary>
		[Category("Graph View"), Description("Min size of graph bound (pixels)"), DefaultValue(0)]
		public int GraphBoundMin
		{
			get { return _impl.GraphBoundMin; }
			set { _impl.GraphBoundMin = value; }
		}
		/// <summary>
		/// Max size of graph bound (pixels).
		/// </summary>
		[Category("Graph View"), Description("Max size of graph bound (pixels)"), DefaultValue(20)]
		public int GraphBoundMax
		{
			get { return _impl.GraphBoundMax; }
			set { _impl.GraphBoundMax = value; }
		}

		#endregion

		#region X Axis
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Axis XAxis
		{
			get { return _impl.XAxis; }
			// Replacing the X axis moves the measure-tool subscriptions from the old axis to the
			// new one.
			set
			{
				if( _impl.XAxis == value )
					return;
				if( _impl.XAxis != null )
				{
					_impl.XAxis.MeasToolInserted -= _XAxis_MeasToolInserted;
					_impl.XAxis.MeasToolRemoved -= _XAxis_MeasToolRemoved;
				}
				_impl.XAxis = value;
				_impl.XAxis.MeasToolInserted += _XAxis_MeasToolInserted;
				_impl.XAxis.MeasToolRemoved += _XAxis_MeasToolRemoved;
			}
		}
		private void _xAxisPanel_Resize(object sender, EventArgs e)
		{
			Invalidate(false);
		}
		/// <summary>
		/// Either button captures the X-axis panel: left pans, right selects a range; both flags
		/// can be set if both buttons are pressed.
		/// </summary>
		private void _xAxisPanel_MouseDown(object sender, MouseEventArgs e)
		{
			_splitContainer.Focus();
			if( (e.Button & MouseButtons.Left) == MouseButtons.Left )
			{
				_mouseDown = e.Location;
				_xAxisPanel.Capture = true;
				_xAxisPanel.Cursor = Cursors.Hand;
				_LButton = true;
			}
			if( (e.Button & MouseButtons.Right) == MouseButtons.Right )
			{
				_mouseDown = e.Location;
				_xAxisPanel.Capture = true;
				_xAxisPanel.Cursor = Cursors.SizeWE;
				_RButton = true;
			}
		}
		/// <summary>
		/// Without capture the tooltip shows the value under the pointer snapped to a scale tick,
		/// or the caption of the X label there when labels are shown. With the left button it pans;
		/// with the right it draws a full-height band over the graph.
		/// </summary>
		private void _xAxisPanel_MouseMove(object sender, MouseEventArgs e)
		{
			if( _lastMouseLocation == e.Location )
				return;
			_lastMouseLocation = e.Location;
			_selection = Rectangle.Empty;
			if( !_xAxisPanel.Capture )
			{
				_toolTipText = null;
				Axis axis = _impl.XAxis;
				double value1 = axis.ScreenToValue(e.X);
				double value2;
				if( axis.FindScaleTickValueAt(value1, 2, out value2) )
					value1 = value2;
				_toolTipText = axis.FormatValueByView(value1);
				if( _impl.ShowXLabels )
				{
					int xLabelRow = _impl.GetXLabelRow(_xAxisPanel.DrawBuffer, e.Y);
					XLabelPixelated currentXLabel = _impl.TryFindXLabel(e.X, xLabelRow);
					if( currentXLabel != null && !String.IsNullOrEmpty(currentXLabel.Caption) )
						_toolTipText = currentXLabel.Caption;
				}

				_toolTip.SetToolTip(_xAxisPanel, _toolTipText);
				_toolTip.Active = !String.IsNullOrEmpty(_toolTipText);
				return;
			}

			if( _LButton )
			{
				int dx = (e.X - _mouseDown.X);
				bool scrollUsed = dx == 0;
				// A multi-row label source may take the drag for the label row under the press
				// point, moving labels by the value difference instead of scrolling the view.
				if( !scrollUsed && _impl.XLabelSource is IXLabelSourceMulti )
				{
					int xLabelRow = _impl.GetXLabelRow(_xAxisPanel.DrawBuffer, _mouseDown.Y);
					double valsDiff = XAxis.ScreenToValue(e.X) - XAxis.ScreenToValue(_mouseDown.X);
					if( ((IXLabelSourceMulti)_impl.XLabelSource).ScrollByX(xLabelRow, valsDiff) )
					{
						scrollUsed = true;
						_UpdateDataOnViewAreaChange();
					}
				}
				if( !scrollUsed )
					ScrollByX(-dx);
				// Only X follows the pointer, so the label row chosen at press time stays the
				// same.
				_mouseDown = new Point(e.X, _mouseDown.Y);
				return;
			}

			if( _RButton )
			{
				if( _xAxisPanel.ClientRectangle.Contains(e.Location) )
				{
					if( e.Location.X != _mouseDown.X )
					{
						_selection = new Rectangle(Math.Min(e.Location.X, _mouseDown.X), 0,
							Math.Abs(e.Location.X - _mouseDown.X), _graphPanel.Height);
						_selection.Inflate(0, 1);
					}
					RedrawWithoutDataUpdate();
				}
				return;
			}
		}
		/// <summary>
		/// Release: a right drag wider than 3 pixels fits X to the band's value range; a shorter
		/// right click opens the X menu.
		/// </summary>
		private void _xAxisPanel_MouseUp(object sender, MouseEventArgs e)
		{
			if( _xAxisPanel.Capture )
			{
				if( _RButton )
				{
					if( _xAxisPanel.ClientRectangle.Contains(e.Location) )
					{
						if( Math.Abs(e.X - _mouseDown.X) > 3 )
						{
							RectD rect = new RectD(_impl.XAxis.ScreenToValue(_selection.Left), _impl.XAxis.ScreenToValue(_selection.Right), 0, 0);
							FitToWindowX(rect);
						}
						else
						{
							_lastMouseLocation = e.Location;
							_xAxisMenuShow(_xAxisPanel.PointToScreen(_lastMouseLocation));
						}
					}
				}
				_xAxisPanel.Capture = false;
			}
			_LButton = _RButton = false;
		}
		private void _xAxisPanel_MouseCaptureChanged(object sender, EventArgs e)
		{
			if( !_yAxesPanel.Capture )
			{
				_LButton = false;
				_RButton = false;
				_selection = Rectangle.Empty;
				_xAxisPanel.Cursor = Cursors.Default;
				RedrawWithoutDataUpdate();
			}
		}
		private void _xAxisPanel_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			FitToWindowX();
		}
		private void _xAxisPanel_MouseLeave(object sender, EventArgs e)
		{
			_toolTip.Active = false;
			_toolTipText = null;
			_xAxisPanel.Cursor = Cursors.Default;
		}
		#endregion

		#region X-View Menu
		/// <summary>
		/// Shows the X menu matched to the current state: restore tracking only with a positive
		/// track range, sight-point items only when available, the zero-at-sight-point item only on
		/// an axis with a zero, and remove and origin items enabled only when a sight point exists.
		/// </summary>
		private void _xAxisMenuShow(Point location)
		{
			AxisTimeTracker tracker = _impl.XAxis.Tracker as AxisTimeTracker;
			_xAxisMenu_RestoreTracking.Visible = tracker != null && tracker.TrackRange > 0;

			_xAxisMenu_SightPointSeparator.Visible = _impl.SightPointAvailable;
			_xAxisMenu_ShowSightPoint.Visible = _impl.SightPointAvailable;
			_xAxisMenu_ShowSightPoint.Checked = _impl.ShowSightPoint;
			_xAxisMenu_RemoveSightPoint.Visible = _impl.SightPointAvailable;
			_xAxisMenu_RemoveSightPoint.Enabled = _impl.SightPointDefined;
			_xAxisMenu_SightPointIsOrigin.Visible = _impl.SightPointAvailable && _impl.XAxis.HasZero;
			_xAxisMenu_SightPointIsOrigin.Enabled = _impl.SightPointDefined;
			_xAxisMenu_SightPointIsOrigin.Checked = _impl.SightPointIsOrigin;
			_xAxisMenu_ShowXLabels.Checked = _impl.ShowXLabels;

			_xMenu.Show(location);
		}
		private void _xAxisMenu_FitX_Click(object sender, EventArgs e)
		{
			FitToWindowX();
		}
		private void _xAxisMenu_ScrollHome_Click(object sender, EventArgs e)
		{
			_xAxisScroll.DoScrollHome();
		}
		private void _xAxisMenu_ScrollEnd_Click(object sender, EventArgs e)
		{
			_xAxisScroll.DoScrollEnd();
		}
		private void _xAxisMenu_RestoreTracking_Click(object sender, EventArgs e)
		{
			_xAxis_RestoreTracking();
		}
		/// <summary>
		/// Only the X-axis labels are rebuilt; the graph panel is not marked for drawing.
		/// </summary>
		private void _xAxisMenu_ShowXAxisLabels_Click(object sender, EventArgs e)
		{
			_impl.ShowXLabels = !_impl.ShowXLabels;
			_xAxisMenu_ShowXLabels.Checked = _impl.ShowXLabels;
			_Redraw(false, true, false);
		}
		private void _xAxisMenu_ShowSightPoint_Click(object sender, EventArgs e)
		{
			ShowSightPoint = !ShowSightPoint;
			_UpdateToolStripState();
		}
		private void _xAxisMenu_SightPointRemove_Click(object sender, EventArgs e)
		{
			SightPoint = Double.NaN;
		}
		private void _xAxisMenu_SightPointIsOrigin_Click(object sender, EventArgs e)
		{
			SightPointIsOrigin = _xAxisMenu_SightPointIsOrigin.Checked;
		}
		#endregion

		#region X Axis Measure Tools
		/// <summary>
		/// Hooks a new measure tool; called off the UI thread it runs again on it and waits. The
		/// first tool puts its button at the end of the strip between two separators; later tools
		/// go before the closing separator. Layout is updated only for a tool that starts expanded.
		/// </summary>
		private void _XAxis_MeasToolInserted(int pos, AxisMeasureTool tool)
		{
			if(InvokeRequired)
			{
				Invoke((MethodInvoker)(() => _XAxis_MeasToolInserted(pos, tool)));
				return;
			}

			tool.CollapsedChanged += UpdateLayout;
			tool.CursorsUpdated += _XAxisMeasTool_CursorsUpdated;
			if( _impl.XAxis.MeasTools.Count == 1 )
			{
				InsertToolStripItem(tool.Button, _toolStrip.Items.Count, ToolStripItemHandling.None);
				// Inserted at Count - 1, which is just before the button appended above.
				InsertToolStripItem(_xMeasToolsSeparator1, _toolStrip.Items.Count - 1);
				InsertToolStripItem(_xMeasToolsSeparator2, _toolStrip.Items.Count);
			}
			else
				InsertToolStripItem(tool.Button, _xMeasToolsSeparator2, ToolStripItemInsert.Before, ToolStripItemHandling.None);
			if( !tool.Collapsed )
				UpdateLayout();
			_UpdateToolStripState();
		}
		private void _XAxis_MeasToolRemoved(AxisMeasureTool tool)
		{
			tool.CollapsedChanged -= UpdateLayout;
			tool.CursorsUpdated -= _XAxisMeasTool_CursorsUpdated;
		}
		/// <summary>
		/// Cursor changes redraw the graph; when they changed the axis view, labels and data are
		/// refreshed too.
		/// </summary>
		private void _XAxisMeasTool_CursorsUpdated(AxisMeasureTool sender, bool axisViewChanged)
		{
			_Redraw(true, axisViewChanged, axisViewChanged);
		}
		#endregion

		#region XLabels
		/// <summary>
		/// Show x-axis labels if it was set.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ShowXLabels
		{
			get { return _impl.ShowXLabels; }
			set
			{
				_impl.ShowXLabels = value;
			}
		}
		/// <summary>
		/// X-axis labels
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IEnumerable<XLabel> XLabels
		{
			get { return _impl.XLabels; }
			set
			{
				_impl.XLabels = value;
			}
		}
		/// <summary>
		/// X-axis labels
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IXLabelSource XLabelSource
		{
			set { _impl.XLabelSource = value; }
		}
		/// <summary>
		/// Left and/or right Y-axes labels
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IYAxesLabelsSource YAxesLabelsSource
		{
			set { _impl.YAxesLabelsSource = value; }
		}
		#region XAxisScroll
		/// <summary>
		/// OnXAxisScroll turns each X scroll into a data update.
		/// </summary>
		private void InitializeXAxisScroll()
		{
			_impl.XAxisScroll += OnXAxisScroll;
			_xAxisScroll.AttachTo(_impl);
		}
		private void DeinitializeXAxisScroll()
		{
			_impl.XAxisScroll -= OnXAxisScroll;
		}
		private void OnXAxisScroll(object sender, EventArgs e)
		{
			_UpdateDataOnViewAreaChange();
		}
		#endregion
		#endregion

		#region Sight point

		/// <summary>
		/// Enables SightPoint button and usage.
		/// </summary>
		[Category("Graph Sight-Point"), Description("Sight-point availability"), DefaultValue(false)]
		public bool SightPointAvailable
		{
			get { return _impl.SightPointAvailable; }
			// Layout and the event follow only while the sight point is shown.
			set
			{
				if( value == _impl.SightPointAvailable )
					return;
				_impl.SightPointAvailable = value;
				if( _impl.ShowSightPoint )
				{
					UpdateLayout();
					if( SightPointStateChanged != null )
						SightPointStateChanged(this);
				}
			}
		}
		/// <summary>
		/// Show sight point.
		/// </summary>
		[Category("Graph Sight-Point"), Description("Show sight-point"), DefaultValue(false)]
		public bool ShowSightPoint
		{
			get { return _impl.ShowSightPoint; }
			// The header view type follows: caption and value while the sight point is shown,
			// caption alone otherwise. A visible header means new layout; a hidden one means a
			// redraw when a point exists.
			set
			{
				var oldValue = _impl.ShowSightPoint;
				if( oldValue == value )
					return;
				_impl.ShowSightPoint = value;
				_impl.Header.ViewType = value ?
					HeaderTool.ViewTypes.CaptionAndValue:
					HeaderTool.ViewTypes.Caption;
				if( _impl.SightPointAvailable )
				{
					if( _impl.Header.Visible )
					{
						UpdateLayout();
					}
					else if( _impl.SightPointDefined )
						RedrawWithoutDataUpdate();
					if( SightPointStateChanged != null )
						SightPointStateChanged(this);
				}
			}
		}
		[Category("Graph Sight-Point"), Description("Show sight-point panel"), DefaultValue(false)]
		public bool ShowSightPanel
		{
			get { return _impl.ShowSightPanel; }
			set
			{
				if( _impl.ShowSightPanel == value )
					return;
				_impl.ShowSightPanel = value;
				if( _impl.SightPointAvailable )
				{
					UpdateLayout();
					if( SightPointStateChanged != null )
						SightPointStateChanged(this);
				}
			}
		}
		/// <summary>
		/// Sight point position. NaN means no sight point.
		/// </summary>
		[Category("Graph Sight-Point"), Description("Sight-point position"), DefaultValue(Double.NaN)]
		public double SightPoint
		{
			get { return _impl.SightPoint; }
			// NaN clears the point. A redraw happens if the point was visible before, is visible
			// now, or the X axis is relative to it.
			set
			{
				if( _impl.SightPoint == value )
					return;
				bool hadpoint = _impl.SightPointVisible;
				_impl.SightPoint = value;
				if( hadpoint || _impl.SightPointVisible || _impl.SightPointIsOrigin )
					RedrawWithoutDataUpdate();
			}
		}
		/// <summary>
		/// Whether to set x axis values relative to sight point.
		/// </summary>
		[Category("Graph Sight-Point"), Description("X-axis zero at sight-point position"), DefaultValue(false)]
		public bool SightPointIsOrigin
		{
			get { return _impl.SightPointIsOrigin; }
			set
			{
				var prevValIsOrigin = _impl.SightPointIsOrigin;
				if( prevValIsOrigin == value )
					return;
				_impl.SightPointIsOrigin = value;
				// Compared again after the assignment, so nothing fires if _impl kept the old
				// value.
				if( prevValIsOrigin != _impl.SightPointIsOrigin )
				{
					if( SightPointStateChanged != null )
						SightPointStateChanged(this);
					if( _impl.SightPointDefined )
						RedrawWithoutDataUpdate();
				}
			}
		}
		/// <summary>
		/// Size of sight point circle.
		/// Default: 7
		/// </summary>
		[Category("Graph Sight-Point"), Description("Sight-point circle size"), DefaultValue(7)]
		public int SightPointSize
		{
			get { return _impl.SightPointSize; }
			set
			{
				if( _impl.SightPointSize == value )
					return;
				_impl.SightPointSize = value;
				if( _impl.SightPointVisible )
					RedrawWithoutDataUpdate();
			}
		}
		/// <summary>
		/// Fires when sight-point created, removed, moved or show/hide mode changed.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called when sight-point is shown/hidden or set as origin")]
		public event OnSightPointStateChanged SightPointStateChanged;
		public delegate void OnSightPointStateChanged(object sender);
		[Category("Graph Events"), Description("Delegate is called if sight-point data were changed")]
		public event EventHandler<SightPointEventArgs> SightPointDataChanged;
		private void OnSightPointDataChanged(object sender, SightPointEventArgs e)
		{
			if( SightPointDataChanged != null )
				SightPointDataChanged(this, e);
		}
		public List<SightPointInfo> GetSightPointData()
		{
			return _impl.GetSightPointData();
		}
		#endregion

		#region Markers


		/// <summary>
		/// Called on new marker was added.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called when marker was added")]
		public event OnMarkerAdded MarkerAdded;
		[Category("Graph Events"), Description("Delegate is called before marker creation. Allow to override default marker class. If 'newMarker' is leaved null - forbid marker creation.")]
		public event OnMarkerAdding MarkerAdding;
		/// <summary>
		/// Called on marker was removed.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called when marker was removed")]
		public event OnMarkerRemoved MarkerRemoved;
		/// <summary>
		/// Called on cursor point updated.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called when mouse was moved (new dynamic marker is shown)")]
		public event OnCursorMoved CursorMoved;
		/// <summary>
		/// Called on cursor hide.
		/// </summary>
		[Category("Graph Events"), Description("Delegate is called when mouse was moved (dynamic marker is hidden)")]
		public event OnCursorRemoved CursorRemoved;
		public delegate void OnMarkerAdded(MarkerPosInfo e);
		public delegate void OnMarkerAdding(MarkerPosInfo e, int markerGroup, ref Marker newMarker);
		public delegate void OnMarkerRemoved(MarkerPosInfo e);
		public delegate void OnCursorMoved(MarkerPosInfo e);
		public delegate void OnCursorRemoved();
		/// <summary>
		/// Two choices in one value: bit 0 shows markers, bit 1 allows adding and removing them by
		/// mouse.
		/// </summary>
		public enum MarkersModeEnum
		{
			ForbidManipulate_HideMarkers = 0,
			ForbidManipulate_ShowMarkers = 1,
			AllowManipulate_HideMarkers = 2,
			AllowManipulate_ShowMarkers = 3,
		}
		/// <summary>
		/// Enable marker mode.
		/// </summary>
		[Category("Graph Markers"), Description("Enable marker mode (add, remove, show)"), DefaultValue(true)]
		public bool ShowMarkers
		{
			get
			{
				return _impl.ShowMarkers;
			}
			// Changes only the show part of MarkersMode and keeps the allow part; _impl and the
			// toolstrip button follow.
			set
			{
				if( value )
				{
					if( _MarkersMode == MarkersModeEnum.ForbidManipulate_HideMarkers )
					{
						_MarkersMode = MarkersModeEnum.ForbidManipulate_ShowMarkers;
					}
					else if( _MarkersMode == MarkersModeEnum.AllowManipulate_HideMarkers )
					{
						_MarkersMode = MarkersModeEnum.AllowManipulate_ShowMarkers;
					}
				}
				else
				{
					if( _MarkersMode == MarkersModeEnum.ForbidManipulate_ShowMarkers )
					{
						_MarkersMode = MarkersModeEnum.ForbidManipulate_HideMarkers;
					}
					else if( _MarkersMode == MarkersModeEnum.AllowManipulate_ShowMarkers )
					{
						_MarkersMode = MarkersModeEnum.AllowManipulate_HideMarkers;
					}
				}


				_impl.ShowMarkers = value;
				_toolStripButtonShowMarkers.Checked = value;
				RedrawWithoutDataUpdate();
			}
		}
		MarkersModeEnum _MarkersMode = MarkersModeEnum.AllowManipulate_ShowMarkers;
		/// <summary>
		/// Specifies actions what user can do with markers
		/// </summary>
		[Category("Graph Markers"), DefaultValue(MarkersModeEnum.AllowManipulate_ShowMarkers)]
		public MarkersModeEnum MarkersMode
		{
			get { return _MarkersMode; }
			// The toolstrip button appears only in the Allow modes; its check state and _impl's
			// marker visibility follow the show part.
			set
			{
				_MarkersMode = value;
				_toolStripButtonShowMarkers.Visible = value == MarkersModeEnum.AllowManipulate_HideMarkers ||
				                                      value == MarkersModeEnum.AllowManipulate_ShowMarkers;
				_toolStripButtonShowMarkers.Checked = value == MarkersModeEnum.ForbidManipulate_ShowMarkers ||
				                                      value == MarkersModeEnum.AllowManipulate_ShowMarkers;
				_impl.ShowMarkers = value == MarkersModeEnum.ForbidManipulate_ShowMarkers ||
				                    value == MarkersModeEnum.AllowManipulate_ShowMarkers;
				RedrawWithoutDataUpdate();
			}
		}
		/// <summary>
		/// Scans the visible graphs for the point closest to location, asking the plotter's
		/// sub-plotter adaptor if it has one, else the plotter, with search limits 10 and 5, and
		/// keeps the smallest distance. CursorMoved fires on every find; CursorRemoved fires only
		/// when a cursor had been shown and none is found now.
		/// </summary>
		private bool _FindNearestMarker(Point location)
		{
			bool wasCursorHidden = (_markerPos == null);
			_markerPos = null;
			int bestDist = int.MaxValue;
			foreach( GraphWrapper item in _impl.Graphs.VisibleItems )
			{
				int dist;
				MarkerPosInfo mrkPos;
				if(item.Plotter.SubPlotterAdaptor != null)
				{
					if( item.Plotter.SubPlotterAdaptor.FindNearestPoint(item.Plotter, location, _impl.XAxis, item, 10, 5, out mrkPos, out dist) )
					{
						if( dist < bestDist )
						{
							mrkPos.ConnectedGraph = item;
							_markerPos = mrkPos;
							bestDist = dist;
						}
					}
				}
				else
				{
					if( item.Plotter.FindNearestPoint(location, _impl.XAxis, item, 10, 5, null, out mrkPos, out dist) )
					{
						if( dist < bestDist )
						{
							mrkPos.ConnectedGraph = item;
							_markerPos = mrkPos;
							bestDist = dist;
						}
					}
				}
			}
			if( _markerPos != null )
			{
				if( CursorMoved != null )
					CursorMoved(_markerPos);
				return true;
			}
			if( !wasCursorHidden && CursorRemoved != null )
				CursorRemoved();
			return false;
		}
		/// <summary>
		/// Works out which side of the marker point its text box should take while the marker is
		/// dragged: the text centre is moved by the mouse offset and compared with the point.
		/// Example: text 40x10 centred at (120, 25), marker at (120, 40), drag +30, 0: dX = 30 &gt;
		/// 20 gives Right, dY = -15 &lt; -5 gives Bottom. An offset exactly at half the width or
		/// height keeps the old side.
		/// </summary>
		private bool _GetDraggedMarkerAnchor(Point currentLocation, Point startLocation, out AnchorXY anchor)
		{
			anchor = AnchorXY.CenterTop;
			if( _mouseHoverMarker == null )
				return false;
			Point markerScreenPos = _markerInfo.MarkerPos;
			Rectangle textRect = _markerInfo.TextRect;
			int textW2 = textRect.Width / 2, textH2 = textRect.Height / 2;
			int cX = textRect.X + textW2, cY = textRect.Y + textH2;
			int newCX = cX + currentLocation.X - startLocation.X;
			int newCY = cY + currentLocation.Y - startLocation.Y;
			int dX = newCX - markerScreenPos.X;
			int dY = newCY - markerScreenPos.Y;
			AnchorX anchX = _mouseHoverMarker.AnchorX;
			AnchorY anchY = _mouseHoverMarker.AnchorY;
			if( dX > textW2 )
				anchX = AnchorX.Right;
			else if( dX < -textW2 )
				anchX = AnchorX.Left;
			else if( dX > -textW2 && dX < textW2 )
				anchX = AnchorX.Center;
			// With a centred X the text goes Bottom when above the point and Top otherwise; Middle
			// is never chosen.
			if( anchX == AnchorX.Center )
			{
				anchY = (dY < 0) ? AnchorY.Bottom : AnchorY.Top;
			}
			else
			{
				if( dY < -textH2 )
					anchY = AnchorY.Bottom;
				else if( dY > textH2 )
					anchY = AnchorY.Top;
				else if( dY > -textH2 && dY < textH2 )
					anchY = AnchorY.Middle;
			}
			// The X and Y parts are bit flags combined into one anchor.
			anchor = (AnchorXY)((int)anchX | (int)anchY);
			return true;
		}
		#endregion

		#region Localization
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Theme Theme
		{
			get
			{
				return _impl.Theme;
			}
			set
			{
				_impl.Theme = value;
			}
		}
		public ThemePen GetXAxisLabelColor(int index)
		{
			return GraphControlTheme.GetXAxisLabelColor(Theme, index);
		}
		public ThemePen GetGraphColor(int index)
		{
			return GraphControlTheme.GetGraphColor(Theme, index);
		}
		public ThemeBrush GetMarkerBackColor(int index)
		{
			return GraphControlTheme.GetMarkerBackColor(Theme, index);
		}
		public ThemePen GetMarkerForeColor(int index)
		{
			return GraphControlTheme.GetMarkerForeColor(Theme, index);
		}
		public ThemeFont GetMarkerFont(int index)
		{
			return GraphControlTheme.GetMarkerFont(Theme, index);
		}
		/// <summary>
		/// Created on first use as the light theme; that same object becomes the print theme if
		/// none was set.
		/// </summary>
		public static Theme DefaultTheme
		{
			set { _DefaultTheme = value; }
			get
			{
				if( _DefaultTheme == null )
				{
					_DefaultTheme = GraphControlTheme.CreateDefaultLightTheme();
					if( _DefaultPrintTheme == null )
						_DefaultPrintTheme = _DefaultTheme;
				}
				return _DefaultTheme;
			}
		}
		public static bool IsDefaultThemeAssigned { get { return _DefaultTheme != null; } }
		/// <summary>
		/// If unset, reuses the default theme when it was created from the built-in light theme;
		/// otherwise creates a new light theme, which also becomes the default theme if none
		/// exists.
		/// </summary>
		public static Theme DefaultPrintTheme
		{
			set { _DefaultPrintTheme = value; }
			get
			{
				if( _DefaultPrintTheme == null )
				{
					if( _DefaultTheme != null && _DefaultTheme.CreatedFrom == Theme.BuiltIn.Light )
						_DefaultPrintTheme = _DefaultTheme;
					else
					{
						_DefaultPrintTheme = GraphControlTheme.CreateDefaultLightTheme();
						if( _DefaultTheme == null )
							_DefaultTheme = _DefaultPrintTheme;
					}
				}
				return _DefaultPrintTheme;
			}
		}
		public static bool IsDefaultPrintThemeAssigned { get { return _DefaultPrintTheme != null; } }
		public static Theme CreateDefaultLightTheme()
		{
			return GraphControlTheme.CreateDefaultLightTheme();
		}
		public static Theme CreateDefaultDarkTheme()
		{
			return GraphControlTheme.CreateDefaultDarkTheme();
		}
		/// <summary>
		/// Creates the translated strings once per process; the null check inside the lock makes
		/// later controls skip the work.
		/// </summary>
		private static void _InitializeLocalizations()
		{
			GraphControlLocalization.InitializeLocalizations();

			lock( LocalizationMan.Inst )
			{
				if( localiz_ImageCodecNotFound != null )
					return;

				localiz_ImageCodecNotFound = new LocalizSentence(
					"en", "Image codec not found",
					"ru", "Кодек экспортируемого формата не установлен в системе",
					"de", "Bild-Codec nicht gefunden");
				localiz_AlignYAxes_Text = new LocalizSentence(
					"en", "Align same-units axes",
					"ru", "Выровнять подобные оси",
					"de", "Skalierung für alle Achsen mit der selben Einheit anpassen");
				localiz_AlignYAxesToGrid_Text = new LocalizSentence(
					"en", "Align axes' scales to grid",
					"ru", "Выровнять шкалы осей по сетке",
					"de", "Skalierung für alle Achsen am Raster");
				localiz_DefExportFileName = new LocalizSentence(
					"en", "unnamed",
					"ru", "безымянный",
					"de", "umbenannt");
				localiz_FitAllYAxes_Text = new LocalizSentence(
					"en", "Fit all axes (individually)",
					"ru", "Вписать каждую ось",
					"de", "Skalierung für alle Achsen anpassen (individuell)");
				localiz_FitX_Text = new LocalizSentence(
					"en", "Fit X-axis",
					"ru", "Показать все",
					"de", "Passe Skalierung für alle Achsen an");
				localiz_FitYAxis_Text = new LocalizSentence(
					"en", "Fit selected axis",
					"ru", "Вписать активную ось",
					"de", "Skalierung für ausgewählte Achsen anpassen");
				localiz_Menu_Filters_Text = new LocalizSentence(
					"en", "Filter",
					"ru", "Фильтр",
					"de", "Filter");
				localiz_Menu_Filters_Tooltip = new LocalizSentence(
					"en", "Hide graphs using the specified filter",
					"ru", "Спрятать графики используя выбранный фильтр",
					"de", "Ausblenden graphen mit dem angegebenen filter");
				localiz_Menu_Graphs_Text = new LocalizSentence(
					"en", "Graphs",
					"ru", "Графики",
					"de", "Graphen");
				localiz_Menu_Graphs_Tooltip = new LocalizSentence(
					"en", "Select Graphs",
					"ru", "Выбрать графики",
					"de", "Graphen auswählen");
				localiz_Menu_PageSetup_Text = new LocalizSentence(
					"en", "Print Setup...",
					"ru", "Настройки печати",
					"de", "Druckereinstellungen...");
				localiz_Menu_Print_Text = new LocalizSentence(
					"en", "Print",
					"ru", "Печать",
					"de", "Drucken");
				localiz_Menu_PrintPreview_Text = new LocalizSentence(
					"en", "Page Preview...",
					"ru", "Предварительный просмотр...",
					"de", "Seitenvorschau...");
				localiz_Menu_SaveAs_Text = new LocalizSentence(
					"en", "Save Picture...",
					"ru", "Сохранить изображение...",
					"de", "Bild speichern...");
				localiz_Menu_ShowMarkers_Text = new LocalizSentence(
					"en", "Show Markers",
					"ru", "Отображать маркеры",
					"de", "Marker anzeigen");
				localiz_Menu_ShowSightPoint_Text = new LocalizSentence(
					"en", "Show sight-point",
					"ru", "Отображать визир",
					"de", "Messpunkte anzeigen");
				localiz_RemoveSightPoint_Text = new LocalizSentence(
					"en", "Remove sight point",
					"ru", "Убрать визир",
					"de", "Messpunkt entfernen");
				localiz_SaveFileDlg_Title = new LocalizSentence(
					"en", "Save Picture",
					"ru", "Сохранить изображение",
					"de", "Bilder speichern");
				localiz_ShowSightPoint_Text = new LocalizSentence(
					"en", "Show sight-point",
					"ru", "Отображать визир",
					"de", "Messpunkt anzeigen");
				localiz_ShowXLabels_Text = new LocalizSentence(
					"en", "Show X-axis labels",
					"ru", "Отображать подписи интервалов",
					"de", "X-Achsen-Labels anzeigen");
				localiz_SightPointIsOrigin_Text = new LocalizSentence(
					"en", "Zero at sight point",
					"ru", "Ноль в точке визира",
					"de", "Null bei Messpunkt");
				localiz_SplitAllAxes_Text = new LocalizSentence(
					"en", "Split all axes",
					"ru", "Распределить оси",
					"de", "Alle Achsen splitten");
				localiz_XAxis_End_Text = new LocalizSentence(
					"en", "Scroll to last",
					"ru", "Показать конец",
					"de", "Zum Letzten scrollen");
				localiz_XAxis_Home_Text = new LocalizSentence(
					"en", "Scroll to first",
					"ru", "Показать начало",
					"de", "Zum Ersten scrollen");
				localiz_XAxis_RestoreTracking_Text = new LocalizSentence(
					"en", "Restore tracking",
					"ru", "Возобновить слежение",
					"de", "Tracking fortsetzen");
				localiz_ZoomToFitY_Text = new LocalizSentence(
					"en", "Zoom to fit all graphs",
					"ru", "Вписать всё",
					"de", "Zoom um alle Graphen anzuzeigen");
				localiz_ExportDlgTitle_Text = new LocalizSentence(
					"en", "Export signals",
					"ru", "Экспортировать сигналы",
					"de", "Export signals");
				localiz_ExportDlgFilter_Text = new LocalizSentence(
					"en", "Text documents|*.txt|All files|*.*",
					"ru", "Текстовые документы|*.txt|Все файлы|*.*",
					"de", "Text documents|*.txt|All files|*.*");
			}
		}
		private static LocalizSentence localiz_AlignYAxes_Text;
		private static LocalizSentence localiz_AlignYAxesToGrid_Text;
		private static LocalizSentence localiz_DefExportFileName;
		private static LocalizSentence localiz_FitAllYAxes_Text;
		private static LocalizSentence localiz_FitX_Text;
		private static LocalizSentence localiz_FitYAxis_Text;
		private static LocalizSentence localiz_Menu_Filters_Text;
		private static LocalizSentence localiz_Menu_Filters_Tooltip;
		private static LocalizSentence localiz_Menu_Graphs_Text;
		private static LocalizSentence localiz_Menu_Graphs_Tooltip;
		private static LocalizSentence localiz_Menu_PageSetup_Text;
		private static LocalizSentence localiz_Menu_Print_Text;
		private static LocalizSentence localiz_Menu_PrintPreview_Text;
		private static LocalizSentence localiz_Menu_SaveAs_Text;
		private static LocalizSentence localiz_Menu_ShowMarkers_Text;
		private static LocalizSentence localiz_Menu_ShowSightPoint_Text;
		private static LocalizSentence localiz_RemoveSightPoint_Text;
		private static LocalizSentence localiz_SaveFileDlg_Title;
		private static LocalizSentence localiz_ShowSightPoint_Text;
		private static LocalizSentence localiz_ShowXLabels_Text;
		private static LocalizSentence localiz_SightPointIsOrigin_Text;
		private static LocalizSentence localiz_SplitAllAxes_Text;
		private static LocalizSentence localiz_XAxis_End_Text;
		private static LocalizSentence localiz_XAxis_Home_Text;
		private static LocalizSentence localiz_XAxis_RestoreTracking_Text;
		private static LocalizSentence localiz_ZoomToFitY_Text;
		private static LocalizSentence localiz_ExportDlgTitle_Text;
		private static LocalizSentence localiz_ExportDlgFilter_Text;
		/// <summary>
		/// Applies translated texts to menus and buttons, renames the measure-tool buttons, sets
		/// the default export name unless one was assigned, and redraws with the X labels rebuilt.
		/// Runs in the constructor and on each culture change.
		/// </summary>
		private void _ApplyResources()
		{
			_yAxesMenu_FitYAxis.Text = localiz_FitYAxis_Text.GetTranslation();
			_yAxesMenu_ZoomToFitY.Text = localiz_ZoomToFitY_Text.GetTranslation();
			_yAxesMenu_FitAllYAxes.Text = localiz_FitAllYAxes_Text.GetTranslation();
			_yAxesMenu_AlignYAxes.Text = localiz_AlignYAxes_Text.GetTranslation();
			_yAxesMenu_SplitAllAxes.Text = localiz_SplitAllAxes_Text.GetTranslation();
			_yAxesMenu_AlignYAxesToGrid.Text = localiz_AlignYAxesToGrid_Text.GetTranslation();

			_xAxisMenu_FitX.Text = localiz_FitX_Text.GetTranslation();
			_xAxisMenu_Home.Text = localiz_XAxis_Home_Text.GetTranslation();
			_xAxisMenu_End.Text = localiz_XAxis_End_Text.GetTranslation();
			_xAxisMenu_RestoreTracking.Text = localiz_XAxis_RestoreTracking_Text.GetTranslation();
			_xAxisMenu_ShowXLabels.Text = localiz_ShowXLabels_Text.GetTranslation();
			_xAxisMenu_SightPointIsOrigin.Text = localiz_SightPointIsOrigin_Text.GetTranslation();
			_xAxisMenu_ShowSightPoint.Text = localiz_ShowSightPoint_Text.GetTranslation();
			_xAxisMenu_RemoveSightPoint.Text = localiz_RemoveSightPoint_Text.GetTranslation();

			_toolStripButtonSaveAs.Text = localiz_Menu_SaveAs_Text.GetTranslation();
			_toolStripButtonPageSetup.Text = localiz_Menu_PageSetup_Text.GetTranslation();
			_toolStripButtonPrintPreview.Text = localiz_Menu_PrintPreview_Text.GetTranslation();
			_toolStripButtonPrint.Text = localiz_Menu_Print_Text.GetTranslation();
			_toolStripButtonGraphs.Text = localiz_Menu_Graphs_Text.GetTranslation();
			_toolStripButtonGraphs.ToolTipText = localiz_Menu_Graphs_Tooltip.GetTranslation();
			_toolStripButtonShowMarkers.Text = localiz_Menu_ShowMarkers_Text.GetTranslation();
			_toolStripButtonSightPoint.Text = localiz_Menu_ShowSightPoint_Text.GetTranslation();
			_toolStripButtonFilters.Text = localiz_Menu_Filters_Text.GetTranslation();
			_toolStripButtonFilters.ToolTipText = localiz_Menu_Filters_Tooltip.GetTranslation();

			foreach( AxisMeasureTool tool in _impl.XAxis.MeasTools )
				foreach( ToolStripItem item in _toolStrip.Items )
					if( item.Tag as AxisMeasureTool == tool )
					{
						item.Text = GraphControlLocalization.localiz_Menu_ShowXAxisMeasTool_Text.GetTranslation();
						break;
					}
			// A name assigned through ExportFileName is kept across culture changes.
			if( !_exportFileNameChanged )
				_exportFileName = localiz_DefExportFileName.GetTranslation();

			_saveFileDialog.Title = localiz_SaveFileDlg_Title.GetTranslation();
			_Redraw(true, true, false);
		}
		#endregion

		#region Filtering
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IList<GraphFilter> Filters
		{
			// Read-only view; filters are created and destroyed through the methods below.
			get { return _filters.AsReadOnly(); }
		}

		/// <summary>
		/// Create class object for holding badge and switching visibility of graphs tot which it was reassigned.
		/// </summary>
		/// <param name="name">Computer-readable name of filter</param>
		/// <returns>New filter badge object</returns>
		public GraphFilter CreateFilter(string name)
		{
			return CreateFilter(name, "");
		}
		/// <summary>
		/// Create class oject for holding badge and switching visibility of graphs tot which it was reassigned.
		/// </summary>
		/// <param name="name">Computer-readable name of filter</param>
		/// <param name="description">Human readable description for werious uages - typically toolbar filtering button description.</param>
		/// <returns>New filter badge object</returns>
		public GraphFilter CreateFilter(string name, string description)
		{
			// The filter's index is the position it takes in the list.
			var filter = new GraphFilter(name, description, _filters.Count);
			_filters.Add(filter);
			filter.OnGraphShown += _filterShowHideGraph;
			// The filter button appears with the first filter unless filter manipulation by the
			// user is turned off.
			if(_filters.Count > 0 && !(_toolStripButtonFilters.Visible) && _allowUserManipulateFilters)
				_toolStripButtonFilters.Visible = true;
			return filter;
		}
		/// <summary>
		/// Show/hide users UI for activating filters
		/// </summary>
		[Category("Graph ToolStrip"), Description("Show Filters button on toolstrip."), DefaultValue(true)]
		public bool AllowUserManipulateFilters
		{
			get { return _allowUserManipulateFilters; }
			set
			{
				_allowUserManipulateFilters = value;
				// Turning it back on does not show the button until another filter is created.
				if(!value && _toolStripButtonFilters.Visible)
					_toolStripButtonFilters.Visible = false;
			}
		}
		/// <summary>
		/// Find filter by its index in collection
		/// </summary>
		/// <param name="index">index to find</param>
		/// <returns>filter or null if there are no filter with this index</returns>
		public GraphFilter GetFilter(int index)
		{
			if (index < 0 || index >= _filters.Count)
				return null;
			return _filters[index];
		}
		/// <summary>
		/// Find filter by its name.
		/// </summary>
		/// <param name="name">filter name</param>
		/// <returns>found filter or null if no one was found</returns>
		public GraphFilter GetFilter(string name)
		{
			foreach( var filter in _filters )
				if( filter.Name == name )
					return filter;
			return null;
		}
		/// <summary>
		/// Destroy graph filter,
		/// Update indexes of rest filters, unregister of callbacks.
		/// Removes tripger from graphs which was assigned to this filter and everabe cannot be reassigned to filter anymore.
		/// </summary>
		/// <param name="index">creation index of filter</param>
		/// <returns>true if filter was destroyed</returns>
		public bool DestroyFilter(int index)
		{
			// Destroys the filter, unhooks it, removes it and renumbers the filters after it so
			// Index still equals position; the button hides when none remain.
			if (index < 0 || index >= _filters.Count)
				return false;
			_filters[index].Destroy();
			_filters[index].OnGraphShown -= _filterShowHideGraph;
			_filters.RemoveAt(index);
			for (int i = index; i < _filters.Count; i++)
			{
				_filters[i].Index = i;
			}
			if(_filters.Count == 0 && _toolStripButtonFilters.Visible)
				_toolStripButtonFilters.Visible = false;
			return true;
		}
		/// <summary>
		/// Destroy graph filter,
		/// Update indexes of rest filters, unregister of callbacks.
		/// Removes tripger from graphs which was assigned to this filter and everabe cannot be reassigned to filter anymore.
		/// </summary>
		/// <param name="name">name of filter to destroy</param>
		/// <returns>true if filter was destroyed</returns>
		public bool DestroyFilter(string name)
		{
			for( int i = 0; i < _filters.Count; i++ )
			{
				if( _filters[i].Name == name )
					return DestroyFilter(i);
			}
			return false;
		}
		/// <summary>
		/// Reacts to a filter showing or hiding graphs: clears their caches, drops a cursor point
		/// on them, raises visibility events, keeps an active graph (the first listed graph if none
		/// was active and they were shown, the first visible one if the active graph got hidden)
		/// and refreshes the axes.
		/// </summary>
		private void _filterShowHideGraph(List<GraphWrapper> graphs, bool shown)
		{
			foreach( var graph in graphs )
			{
				graph.Plotter.ClearCachePoints();
				if( _markerPos != null && _markerPos.ConnectedGraph == graph )
					_markerPos = null;
				if( GraphVisibleChanged != null )
					GraphVisibleChanged(this, new GraphChangedEventArgs(graph.Graph, graph.Index));
			}
			var wrapper = _impl.Graphs.ActiveItem;
			if( wrapper == null )
			{
				if( shown )
					_impl.Graphs.ActiveItem = graphs[0];
			}
			else if( !wrapper.Visible )
			{
				GraphWrapper newSelected = null;
				foreach( var item in _impl.Graphs )
					if( item.Visible )
					{
						newSelected = item;
						break;
					}
				_impl.Graphs.ActiveItem = newSelected;
			}
			RefreshYAxes();
		}
		/// <summary>
		/// Rebuilds the filter menu on every opening, one check item per filter reflecting
		/// ShowGraphs.
		/// </summary>
		private void _toolStripButtonFilters_DropDownOpening(object sender, EventArgs e)
		{
			List<MenuBuilder.ItemInfo> items = new List<MenuBuilder.ItemInfo>(_filters.Count);
			foreach( var filter in _filters )
			{
				MenuBuilder.ItemInfo itm = new MenuBuilder.ItemInfo(filter, filter.Name, "", filter.ShowGraphs)
				{
					ToolTipText = filter.Description,
				};
				items.Add(itm);
			}
			MenuBuilder menublder = new MenuBuilder(items, false){EventsEnabled = true};
			MenuBuilder.DestroyMenu(_toolStripButtonFilters.DropDown, false);
			MenuBuilder.CreateCloseMenuItem(_toolStripButtonFilters.DropDown);
			menublder.AppendMenuItemsTo(_toolStripButtonFilters.DropDown);
			menublder.OnItemStateChanged += builder_OnItemStateChanged;
		}
		/// <summary>
		/// Checking shows the filter's graphs, unchecking hides them; OnFiltersStateChanged reports
		/// the filter.
		/// </summary>
		private void builder_OnItemStateChanged(MenuBuilder.ItemInfo itemInfo)
		{
			GraphFilter filter = itemInfo.Tag as GraphFilter;
			if( filter == null )
				return;
			filter.ShowGraphs = itemInfo.Checked;
			if( OnFiltersStateChanged != null )
				OnFiltersStateChanged(filter);
		}
		public delegate void FiltersStateChangedDelegate(GraphFilter changedFilter);
		public event FiltersStateChangedDelegate OnFiltersStateChanged;
		#endregion

		#region Debug stuff

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool DrawFPS
		{
			get { return _drawFPS;}
			set { _drawFPS = value;}
		}
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool DrawFPSExtended
		{
			get { return _drawFPSExtended; }
			// Turning extended on also turns FPS on; turning it off leaves FPS as it is.
			set
			{
				if( value )
					_drawFPS = true;
				_drawFPSExtended = value;
			}
		}
		/// <summary>
		/// Registers a line printed on the graph with format, where {0} is the current and {1} the
		/// average value of the returned DelayLine.
		/// </summary>
		public DelayLine CreateDebugParameter(string format, int iAverageLevelsCnt)
		{
			var par = new DelayLine(iAverageLevelsCnt);
			_dbgParams.Add(new KeyValuePair<DelayLine, string>(par, format));
			return par;
		}
		public void RemoveDebugParameter(DelayLine par)
		{
			// Walks backwards so removals do not skip entries; every entry with this parameter
			// goes.
			int i = _dbgParams.Count;
			while( i-- > 0 )
				if( _dbgParams[i].Key == par )
					_dbgParams.RemoveAt(i);
		}
		private bool _drawFPS = false;
		private bool _drawFPSExtended = true;
		private readonly FPSCounter _fpsCounter = new FPSCounter(10);
		private readonly DelayLine _drawStopwatch = new DelayLine(10);
		private readonly List<KeyValuePair<DelayLine, string>> _dbgParams =
			new List<KeyValuePair<DelayLine, string>>();
		private readonly BrushDescrModif _debugParamsPenToBrush = BrushDescrModif.CreateBrushFromPenModif();
		#endregion

		#region Each drawing panel type
		/// <summary>
		/// Buffer type for the graph, X-axis, Y-axes and Y-head panels; a change is passed to each
		/// of them.
		/// </summary>
		private DrawBufferType _drawType = DrawBufferType.GDIPlus;
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DrawBufferType DrawType
		{
			get { return _drawType; }
			set
			{
				if( value == _drawType )
					return;
				_drawType = value;
				_graphPanel.DrawType = _drawType;
				_xAxisPanel.DrawType = _drawType;
				_yAxesPanel.DrawType = _drawType;
				_yHeadPanel.DrawType = _drawType;
			}
		}
		#endregion

		#region Additional drawing
		/// <summary>
		/// Registers an extra drawing object in one of the order lists and returns its id from a
		/// counter shared by all lists. Off the UI thread the add is posted and -1 returned; while
		/// disposing -1 is returned; an order outside the lists throws
		/// InvalidEnumArgumentException.
		/// </summary>
		public int AddAdditionalDrawing(DrawingOrder order, IDrawingObject obj)
		{
			if( Disposing || IsDisposed )
				return -1;

			if((int)order < 0 || (int)order >= _impl.AdditionalDrawingObjects.Length)
				throw new InvalidEnumArgumentException();

			if(InvokeRequired)
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed )
						AddAdditionalDrawing(order, obj);
				});
				return -1;
			}
			int newId = _impl.AdditionalDrawingObjectsCnt++;
			_impl.AdditionalDrawingObjects[(int) order].Add(newId, obj);
			return newId;
		}
		/// <summary>
		/// Batch form with consecutive ids: counter 5 and three objects give 5, 6, 7 and leave the
		/// counter at 8. Off the UI thread or while disposing it returns an array of zeros.
		/// </summary>
		public int[] AddAdditionalDrawing(DrawingOrder order, params IDrawingObject[] objects)
		{
			if( Disposing || IsDisposed )
				return new int[objects.Length];

			if((int)order < 0 || (int)order >= _impl.AdditionalDrawingObjects.Length)
				throw new InvalidEnumArgumentException();

			if(InvokeRequired)
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed )
						AddAdditionalDrawing(order, objects);
				});
				return new int[objects.Length];
			}

			int[] Ids = new int[objects.Length];
			int newId = _impl.AdditionalDrawingObjectsCnt;
			_impl.AdditionalDrawingObjectsCnt+=objects.Length;
			for(int i = 0; i<objects.Length; i++)
			{
				Ids[i] = newId + i;
				_impl.AdditionalDrawingObjects[(int)order].Add(newId + i, objects[i]);
			}
			return Ids;
		}
		public void RemoveDrawingObjects(params int[] IDs)
		{
			if( Disposing || IsDisposed ) return;
			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed )
						RemoveDrawingObjects(IDs);
				});
				return;
			}
			// Each id is looked up in the first four order lists and removed from the first one
			// holding it; unknown ids are ignored.
			for(int i = 0; i<IDs.Length; i++)
			{
				for(int j = 0; j < 4; j++)
					if(_impl.AdditionalDrawingObjects[j].ContainsKey(IDs[i]))
					{
						_impl.AdditionalDrawingObjects[j].Remove(IDs[i]);
						break;
					}
			}
		}
		public void RemoveDrawingObjects(int ID)
		{
			if( Disposing || IsDisposed )
				return;

			if( InvokeRequired )
			{
				_asyncDispatcher.CallAsync(() =>
				{
					if( !Disposing && !IsDisposed )
						RemoveDrawingObjects(ID);
				});
				return;
			}
			for(int j = 0; j < 4; j++)
				if(_impl.AdditionalDrawingObjects[j].ContainsKey(ID))
				{
					_impl.AdditionalDrawingObjects[j].Remove(ID);
					break;
				}
		}
		#endregion

		#region Disposable

		/// <summary>
		/// Aborts queued cache work for this control first, then stops the dispatcher and releases
		/// _impl, the timer, the culture subscription, the graphs menu and finally the designer
		/// components.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// ReSharper disable once ReturnValueOfPureMethodIsNotUsed
			_ = _impl.IsDisposed;
			if( disposing )
			{
				// Queued updates are cancelled before _impl goes, since they work on its graphs.
				FileMapperCache.Inst._SeparateUpdater.AbortOperationsFor(this);
				DisposeAsyncDispatcher();
				DisposeImplementation();
				_tmrDeferredUpdate.Dispose();
				LocalizationMan.OnCultureChanged -= _ApplyResources;
				MenuBuilder.DestroyMenu(_toolStripButtonGraphs.DropDown, true);
				if( components != null )
					components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Graphs menu image tracking
		/// <summary>
		/// Keeps one graphs-menu item in step with its graph's image while the menu is open: the
		/// item shows the image if there is one, otherwise the graph colour as its check colour.
		/// </summary>
		private class ImageChangedProxy : IDisposable
		{
			private readonly GraphWrapper GrpWrapper;
			private readonly MenuBuilder.ItemInfo MenuItem;
			public ImageChangedProxy(GraphWrapper grpw, MenuBuilder.ItemInfo mnuItem)
			{
				GrpWrapper = grpw;
				MenuItem = mnuItem;
				GrpWrapper.ImageModified += OnImageModified;
			}
			public void Dispose()
			{
				GrpWrapper.ImageModified -= OnImageModified;
			}
			private void OnImageModified(GraphWrapper gw, Size oldSize, Size newSize)
			{
				if( GrpWrapper.Image != null )
				{
					MenuItem.Image = GrpWrapper.Image;
					MenuItem.CheckColor = Color.Empty;
					return;
				}
				MenuItem.Image = null;
				MenuItem.CheckColor = GrpWrapper.Color;
			}
		}
		#endregion

		#region Component Designer generated code
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SplitContainer _splitContainer;
		private System.Windows.Forms.ToolTip _toolTip;
		private Libraries.Drawing.DoubleBufferPanel _graphPanel;
		private Libraries.Drawing.DoubleBufferPanel _xAxisPanel;
		private System.Windows.Forms.SaveFileDialog _saveFileDialog;
		private System.Windows.Forms.ColorDialog _colorDialog;
		private System.Windows.Forms.PrintDialog _printDialog;
		private System.Windows.Forms.PageSetupDialog _pageSetupDialog;
		private System.Windows.Forms.PrintPreviewDialog _printPreviewDialog;
		private System.Drawing.Printing.PrintDocument _printDocument;
		private Libraries.Drawing.DoubleBufferPanel _yAxesPanel;
		private XAxisScrollBar _xAxisScroll;
		private System.Windows.Forms.TableLayoutPanel _mainTableLayoutPanel;
		private System.Windows.Forms.Timer _tmrDeferredUpdate;
		private System.Windows.Forms.ToolStripMenuItem _yAxesMenu_AlignYAxes;
		private System.Windows.Forms.ContextMenuStrip _yMenu;
		private System.Windows.Forms.ContextMenuStrip _xMenu;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_FitX;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_Home;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_End;
		public System.Windows.Forms.ToolStripMenuItem _xAxisMenu_ShowXLabels;
		private System.Windows.Forms.ToolStripSeparator _xMenuSeparatorXAxisLabels;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_ShowSightPoint;
		private System.Windows.Forms.ToolStripSeparator _xAxisMenu_SightPointSeparator;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_SightPointIsOrigin;
		private System.Windows.Forms.ToolStripMenuItem _yAxesMenu_FitYAxis;
		private System.Windows.Forms.ToolStripMenuItem _yAxesMenu_ZoomToFitY;
		private System.Windows.Forms.ToolStripMenuItem _yAxesMenu_FitAllYAxes;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_RemoveSightPoint;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem _yAxesMenu_SplitAllAxes;
		private Libraries.Drawing.DoubleBufferPanel _yHeadPanel;
		private System.Windows.Forms.TableLayoutPanel _gxTableLayoutPanel;
		private System.Windows.Forms.TableLayoutPanel _yTableLayoutPanel;
		private System.Windows.Forms.ToolStrip _toolStrip;
		private System.Windows.Forms.ToolStripButton _toolStripButtonSaveAs;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripButton _toolStripButtonPageSetup;
		private System.Windows.Forms.ToolStripButton _toolStripButtonPrintPreview;
		private System.Windows.Forms.ToolStripButton _toolStripButtonPrint;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripDropDownButton _toolStripButtonGraphs;
		private System.Windows.Forms.ToolStripButton _toolStripButtonShowMarkers;
		private System.Windows.Forms.ToolStripButton _toolStripButtonSightPoint;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem _yAxesMenu_AlignYAxesToGrid;
		private System.Windows.Forms.ToolStripMenuItem _xAxisMenu_RestoreTracking;
		private System.Windows.Forms.ToolStripDropDownButton _toolStripButtonFilters;
		private System.Windows.Forms.ContextMenuStrip _contextMenu;
		private YAxesScrollBar _yAxesScroll;
		private System.Windows.Forms.ToolStripButton _toolStripButtonExport;

		/// <summary>
		/// Designer-generated construction of the child panels, menus, dialogs, tooltip and
		/// deferred timer, including their event wiring.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GraphControl));
			this._splitContainer = new System.Windows.Forms.SplitContainer();
			this._yTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this._yHeadPanel = new Libraries.Drawing.DoubleBufferPanel();
			this._yAxesPanel = new Libraries.Drawing.DoubleBufferPanel();
			this._yAxesScroll = new YAxesScrollBar();
			this._gxTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this._graphPanel = new Libraries.Drawing.DoubleBufferPanel();
			this._xAxisPanel = new Libraries.Drawing.DoubleBufferPanel();
			this._xAxisScroll = new XAxisScrollBar();
			this._yAxesMenu_FitYAxis = new System.Windows.Forms.ToolStripMenuItem();
			this._yAxesMenu_ZoomToFitY = new System.Windows.Forms.ToolStripMenuItem();
			this._yAxesMenu_FitAllYAxes = new System.Windows.Forms.ToolStripMenuItem();
			this._yMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this._yAxesMenu_SplitAllAxes = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this._yAxesMenu_AlignYAxes = new System.Windows.Forms.ToolStripMenuItem();
			this._yAxesMenu_AlignYAxesToGrid = new System.Windows.Forms.ToolStripMenuItem();
			this._toolTip = new System.Windows.Forms.ToolTip(this.components);
			this._printPreviewDialog = new System.Windows.Forms.PrintPreviewDialog();
			this._printDocument = new System.Drawing.Printing.PrintDocument();
			this._mainTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this._toolStrip = new System.Windows.Forms.ToolStrip();
			this._toolStripButtonSaveAs = new System.Windows.Forms.ToolStripButton();
			this._toolStripButtonExport = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this._toolStripButtonPageSetup = new System.Windows.Forms.ToolStripButton();
			this._toolStripButtonPrintPreview = new System.Windows.Forms.ToolStripButton();
			this._toolStripButtonPrint = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this._toolStripButtonGraphs = new System.Windows.Forms.ToolStripDropDownButton();
			this._toolStripButtonFilters = new System.Windows.Forms.ToolStripDropDownButton();
			this._toolStripButtonShowMarkers = new System.Windows.Forms.ToolStripButton();
			this._toolStripButtonSightPoint = new System.Windows.Forms.ToolStripButton();
			this._xMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this._xAxisMenu_FitX = new System.Windows.Forms.ToolStripMenuItem();
			this._xAxisMenu_Home = new System.Windows.Forms.ToolStripMenuItem();
			this._xAxisMenu_End = new System.Windows.Forms.ToolStripMenuItem();
			this._xAxisMenu_RestoreTracking = new System.Windows.Forms.ToolStripMenuItem();
			this._xMenuSeparatorXAxisLabels = new System.Windows.Forms.ToolStripSeparator();
			this._xAxisMenu_ShowXLabels = new System.Windows.Forms.ToolStripMenuItem();
			this._xAxisMenu_SightPointSeparator = new System.Windows.Forms.ToolStripSeparator();
			this._xAxisMenu_ShowSightPoint = new System.Windows.Forms.ToolStripMenuItem();
			this._xAxisMenu_RemoveSightPoint = new System.Windows.Forms.ToolStripMenuItem();
			this._xAxisMenu_SightPointIsOrigin = new System.Windows.Forms.ToolStripMenuItem();
			this._saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this._colorDialog = new System.Windows.Forms.ColorDialog();
			this._printDialog = new System.Windows.Forms.PrintDialog();
			this._pageSetupDialog = new System.Windows.Forms.PageSetupDialog();
			this._tmrDeferredUpdate = new System.Windows.Forms.Timer(this.components);
			this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			((System.ComponentModel.ISupportInitialize)(this._splitContainer)).BeginInit();
			this._splitContainer.Panel1.SuspendLayout();
			this._splitContainer.Panel2.SuspendLayout();
			this._splitContainer.SuspendLayout();
			this._yTableLayoutPanel.SuspendLayout();
			this._gxTableLayoutPanel.SuspendLayout();
			this._yMenu.SuspendLayout();
			this._mainTableLayoutPanel.SuspendLayout();
			this._toolStrip.SuspendLayout();
			this._xMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// _splitContainer
			// 
			resources.ApplyResources(this._splitContainer, "_splitContainer");
			this._splitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
			this._splitContainer.Name = "_splitContainer";
			// 
			// _splitContainer.Panel1
			// 
			resources.ApplyResources(this._splitContainer.Panel1, "_splitContainer.Panel1");
			this._splitContainer.Panel1.Controls.Add(this._yTableLayoutPanel);
			// 
			// _splitContainer.Panel2
			// 
			this._splitContainer.Panel2.Controls.Add(this._gxTableLayoutPanel);
			this._splitContainer.KeyDown += new System.Windows.Forms.KeyEventHandler(this._SplitContainer_KeyDown);
			this._splitContainer.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._splitContainer_MouseDoubleClick);
			this._splitContainer.MouseMove += new System.Windows.Forms.MouseEventHandler(this._SplitContainer_MouseMove);
			this._splitContainer.Resize += new System.EventHandler(this._splitContainer_Resize);
			// 
			// _yTableLayoutPanel
			// 
			resources.ApplyResources(this._yTableLayoutPanel, "_yTableLayoutPanel");
			this._yTableLayoutPanel.Controls.Add(this._yHeadPanel, 0, 0);
			this._yTableLayoutPanel.Controls.Add(this._yAxesPanel, 0, 1);
			this._yTableLayoutPanel.Controls.Add(this._yAxesScroll, 0, 2);
			this._yTableLayoutPanel.Name = "_yTableLayoutPanel";
			// 
			// _yHeadPanel
			// 
			resources.ApplyResources(this._yHeadPanel, "_yHeadPanel");
			this._yHeadPanel.ManualDraw = false;
			this._yHeadPanel.Name = "_yHeadPanel";
			this._yHeadPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this._yHeadPanel_MouseDown);
			// 
			// _yAxesPanel
			// 
			resources.ApplyResources(this._yAxesPanel, "_yAxesPanel");
			this._yAxesPanel.ManualDraw = false;
			this._yAxesPanel.Name = "_yAxesPanel";
			this._yAxesPanel.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._yAxesPanel_MouseDoubleClick);
			this._yAxesPanel.MouseCaptureChanged += new System.EventHandler(this._yAxesPanel_MouseCaptureChanged);
			this._yAxesPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this._yAxesPanel_MouseDown);
			this._yAxesPanel.MouseLeave += new System.EventHandler(this._yAxesPanel_MouseLeave);
			this._yAxesPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this._yAxesPanel_MouseMove);
			this._yAxesPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this._yAxesPanel_MouseUp);
			this._yAxesPanel.Resize += new System.EventHandler(this._yAxesPanel_Resize);
			// 
			// _yAxesScroll
			// 
			resources.ApplyResources(this._yAxesScroll, "_yAxesScroll");
			this._yAxesScroll.Name = "_yAxesScroll";
			// 
			// _gxTableLayoutPanel
			// 
			resources.ApplyResources(this._gxTableLayoutPanel, "_gxTableLayoutPanel");
			this._gxTableLayoutPanel.Controls.Add(this._graphPanel, 0, 0);
			this._gxTableLayoutPanel.Controls.Add(this._xAxisPanel, 0, 1);
			this._gxTableLayoutPanel.Controls.Add(this._xAxisScroll, 0, 2);
			this._gxTableLayoutPanel.Name = "_gxTableLayoutPanel";
			// 
			// _graphPanel
			// 
			this._graphPanel.Cursor = System.Windows.Forms.Cursors.IBeam;
			resources.ApplyResources(this._graphPanel, "_graphPanel");
			this._graphPanel.ManualDraw = true;
			this._graphPanel.Name = "_graphPanel";
			this._graphPanel.Paint += new System.Windows.Forms.PaintEventHandler(this._GraphPanel_Paint);
			this._graphPanel.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._GraphPanel_MouseDoubleClick);
			this._graphPanel.MouseCaptureChanged += new System.EventHandler(this._GraphPanel_MouseCaptureChanged);
			this._graphPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this._GraphPanel_MouseDown);
			this._graphPanel.MouseLeave += new System.EventHandler(this._GraphPanel_MouseLeave);
			this._graphPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this._GraphPanel_MouseMove);
			this._graphPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this._GraphPanel_MouseUp);
			this._graphPanel.Resize += new System.EventHandler(this._GraphPanel_Resize);
			// 
			// _xAxisPanel
			// 
			resources.ApplyResources(this._xAxisPanel, "_xAxisPanel");
			this._xAxisPanel.ManualDraw = false;
			this._xAxisPanel.Name = "_xAxisPanel";
			this._xAxisPanel.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this._xAxisPanel_MouseDoubleClick);
			this._xAxisPanel.MouseCaptureChanged += new System.EventHandler(this._xAxisPanel_MouseCaptureChanged);
			this._xAxisPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this._xAxisPanel_MouseDown);
			this._xAxisPanel.MouseLeave += new System.EventHandler(this._xAxisPanel_MouseLeave);
			this._xAxisPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this._xAxisPanel_MouseMove);
			this._xAxisPanel.MouseUp += new System.Windows.Forms.MouseEventHandler(this._xAxisPanel_MouseUp);
			this._xAxisPanel.Resize += new System.EventHandler(this._xAxisPanel_Resize);
			// 
			// _xAxisScroll
			// 
			resources.ApplyResources(this._xAxisScroll, "_xAxisScroll");
			this._xAxisScroll.Name = "_xAxisScroll";
			// 
			// _yAxesMenu_FitYAxis
			// 
			this._yAxesMenu_FitYAxis.Name = "_yAxesMenu_FitYAxis";
			resources.ApplyResources(this._yAxesMenu_FitYAxis, "_yAxesMenu_FitYAxis");
			this._yAxesMenu_FitYAxis.Click += new System.EventHandler(this._yAxesMenu_FitYAxis_Click);
			// 
			// _yAxesMenu_ZoomToFitY
			// 
			this._yAxesMenu_ZoomToFitY.Name = "_yAxesMenu_ZoomToFitY";
			resources.ApplyResources(this._yAxesMenu_ZoomToFitY, "_yAxesMenu_ZoomToFitY");
			this._yAxesMenu_ZoomToFitY.Click += new System.EventHandler(this._yAxesMenu_FitToScreen_Click);
			// 
			// _yAxesMenu_FitAllYAxes
			// 
			this._yAxesMenu_FitAllYAxes.Name = "_yAxesMenu_FitAllYAxes";
			resources.ApplyResources(this._yAxesMenu_FitAllYAxes, "_yAxesMenu_FitAllYAxes");
			this._yAxesMenu_FitAllYAxes.Click += new System.EventHandler(this._yAxesMenu_FitAllYAxes_Click);
			// 
			// _yMenu
			// 
			this._yMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._yAxesMenu_FitYAxis,
			this._yAxesMenu_FitAllYAxes,
			this._yAxesMenu_ZoomToFitY,
			this.toolStripSeparator2,
			this._yAxesMenu_SplitAllAxes,
			this.toolStripSeparator1,
			this._yAxesMenu_AlignYAxes,
			this._yAxesMenu_AlignYAxesToGrid});
			this._yMenu.Name = "vScrollersContextMenu";
			resources.ApplyResources(this._yMenu, "_yMenu");
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
			// 
			// _yAxesMenu_SplitAllAxes
			// 
			this._yAxesMenu_SplitAllAxes.Name = "_yAxesMenu_SplitAllAxes";
			resources.ApplyResources(this._yAxesMenu_SplitAllAxes, "_yAxesMenu_SplitAllAxes");
			this._yAxesMenu_SplitAllAxes.Click += new System.EventHandler(this._yAxesMenu_SplitAllAxes_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
			// 
			// _yAxesMenu_AlignYAxes
			// 
			this._yAxesMenu_AlignYAxes.Name = "_yAxesMenu_AlignYAxes";
			resources.ApplyResources(this._yAxesMenu_AlignYAxes, "_yAxesMenu_AlignYAxes");
			this._yAxesMenu_AlignYAxes.Click += new System.EventHandler(this._yAxesMenu_AlignYAxes_Click);
			// 
			// _yAxesMenu_AlignYAxesToGrid
			// 
			this._yAxesMenu_AlignYAxesToGrid.Name = "_yAxesMenu_AlignYAxesToGrid";
			resources.ApplyResources(this._yAxesMenu_AlignYAxesToGrid, "_yAxesMenu_AlignYAxesToGrid");
			this._yAxesMenu_AlignYAxesToGrid.Click += new System.EventHandler(this._yAxesMenu_AlignYAxesToGrid_Click);
			// 
			// _toolTip
			// 
			this._toolTip.AutoPopDelay = 10000;
			this._toolTip.InitialDelay = 100;
			this._toolTip.ReshowDelay = 100;
			this._toolTip.UseAnimation = false;
			this._toolTip.UseFading = false;
			// 
			// _printPreviewDialog
			// 
			resources.ApplyResources(this._printPreviewDialog, "_printPreviewDialog");
			this._printPreviewDialog.Document = this._printDocument;
			this._printPreviewDialog.Name = "printPreviewDialog";
			// 
			// _mainTableLayoutPanel
			// 
			resources.ApplyResources(this._mainTableLayoutPanel, "_mainTableLayoutPanel");
			this._mainTableLayoutPanel.Controls.Add(this._toolStrip, 0, 0);
			this._mainTableLayoutPanel.Controls.Add(this._splitContainer, 0, 1);
			this._mainTableLayoutPanel.Name = "_mainTableLayoutPanel";
			// 
			// _toolStrip
			// 
			resources.ApplyResources(this._toolStrip, "_toolStrip");
			this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._toolStripButtonSaveAs,
			this._toolStripButtonExport,
			this.toolStripSeparator4,
			this._toolStripButtonPageSetup,
			this._toolStripButtonPrintPreview,
			this._toolStripButtonPrint,
			this.toolStripSeparator5,
			this._toolStripButtonGraphs,
			this._toolStripButtonFilters,
			this._toolStripButtonShowMarkers,
			this._toolStripButtonSightPoint});
			this._toolStrip.Name = "_toolStrip";
			// 
			// _toolStripButtonSaveAs
			// 
			this._toolStripButtonSaveAs.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonSaveAs.Image = global::GraphComponent.Properties.Resources.saveHS;
			resources.ApplyResources(this._toolStripButtonSaveAs, "_toolStripButtonSaveAs");
			this._toolStripButtonSaveAs.Name = "_toolStripButtonSaveAs";
			this._toolStripButtonSaveAs.Click += new System.EventHandler(this._toolStripButton_SaveAs_Click);
			// 
			// _toolStripButtonExport
			// 
			this._toolStripButtonExport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonExport.Image = global::GraphComponent.Properties.Resources.export;
			resources.ApplyResources(this._toolStripButtonExport, "_toolStripButtonExport");
			this._toolStripButtonExport.Name = "_toolStripButtonExport";
			this._toolStripButtonExport.Click += new System.EventHandler(this._toolStripButtonExport_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
			// 
			// _toolStripButtonPageSetup
			// 
			this._toolStripButtonPageSetup.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonPageSetup.Image = global::GraphComponent.Properties.Resources.PrintSetupHS;
			resources.ApplyResources(this._toolStripButtonPageSetup, "_toolStripButtonPageSetup");
			this._toolStripButtonPageSetup.Name = "_toolStripButtonPageSetup";
			this._toolStripButtonPageSetup.Click += new System.EventHandler(this._toolStripButton_PageSetup_Click);
			// 
			// _toolStripButtonPrintPreview
			// 
			this._toolStripButtonPrintPreview.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonPrintPreview.Image = global::GraphComponent.Properties.Resources.PrintPreviewHS;
			resources.ApplyResources(this._toolStripButtonPrintPreview, "_toolStripButtonPrintPreview");
			this._toolStripButtonPrintPreview.Name = "_toolStripButtonPrintPreview";
			this._toolStripButtonPrintPreview.Click += new System.EventHandler(this._toolStripButton_PrintPreview_Click);
			// 
			// _toolStripButtonPrint
			// 
			this._toolStripButtonPrint.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonPrint.Image = global::GraphComponent.Properties.Resources.PrintHS;
			resources.ApplyResources(this._toolStripButtonPrint, "_toolStripButtonPrint");
			this._toolStripButtonPrint.Name = "_toolStripButtonPrint";
			this._toolStripButtonPrint.Click += new System.EventHandler(this._toolStripButton_Print_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			resources.ApplyResources(this.toolStripSeparator5, "toolStripSeparator5");
			// 
			// _toolStripButtonGraphs
			// 
			this._toolStripButtonGraphs.Image = global::GraphComponent.Properties.Resources.ShowGridlines2HS;
			resources.ApplyResources(this._toolStripButtonGraphs, "_toolStripButtonGraphs");
			this._toolStripButtonGraphs.Name = "_toolStripButtonGraphs";
			this._toolStripButtonGraphs.DropDownClosed += new System.EventHandler(this._toolStripButtonGraphs_DropDownClosed);
			this._toolStripButtonGraphs.DropDownOpening += new System.EventHandler(this._toolStripButtonGraphs_DropDownOpening);
			// 
			// _toolStripButtonFilters
			// 
			this._toolStripButtonFilters.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			resources.ApplyResources(this._toolStripButtonFilters, "_toolStripButtonFilters");
			this._toolStripButtonFilters.Name = "_toolStripButtonFilters";
			this._toolStripButtonFilters.DropDownOpening += new System.EventHandler(this._toolStripButtonFilters_DropDownOpening);
			// 
			// _toolStripButtonShowMarkers
			// 
			this._toolStripButtonShowMarkers.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonShowMarkers.Image = global::GraphComponent.Properties.Resources.PushpinHS;
			resources.ApplyResources(this._toolStripButtonShowMarkers, "_toolStripButtonShowMarkers");
			this._toolStripButtonShowMarkers.Name = "_toolStripButtonShowMarkers";
			this._toolStripButtonShowMarkers.Click += new System.EventHandler(this._toolStripButtonShowMarkers_Click);
			// 
			// _toolStripButtonSightPoint
			// 
			this._toolStripButtonSightPoint.CheckOnClick = true;
			this._toolStripButtonSightPoint.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this._toolStripButtonSightPoint.Image = global::GraphComponent.Properties.Resources.SightPoint;
			resources.ApplyResources(this._toolStripButtonSightPoint, "_toolStripButtonSightPoint");
			this._toolStripButtonSightPoint.Name = "_toolStripButtonSightPoint";
			this._toolStripButtonSightPoint.Click += new System.EventHandler(this._toolStripButtonSightPoint_Click);
			// 
			// _xMenu
			// 
			this._xMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._xAxisMenu_FitX,
			this._xAxisMenu_Home,
			this._xAxisMenu_End,
			this._xAxisMenu_RestoreTracking,
			this._xMenuSeparatorXAxisLabels,
			this._xAxisMenu_ShowXLabels,
			this._xAxisMenu_SightPointSeparator,
			this._xAxisMenu_ShowSightPoint,
			this._xAxisMenu_RemoveSightPoint,
			this._xAxisMenu_SightPointIsOrigin});
			this._xMenu.Name = "hScrollerContextMenu";
			resources.ApplyResources(this._xMenu, "_xMenu");
			// 
			// _xAxisMenu_FitX
			// 
			this._xAxisMenu_FitX.Name = "_xAxisMenu_FitX";
			resources.ApplyResources(this._xAxisMenu_FitX, "_xAxisMenu_FitX");
			this._xAxisMenu_FitX.Click += new System.EventHandler(this._xAxisMenu_FitX_Click);
			// 
			// _xAxisMenu_Home
			// 
			this._xAxisMenu_Home.Name = "_xAxisMenu_Home";
			resources.ApplyResources(this._xAxisMenu_Home, "_xAxisMenu_Home");
			this._xAxisMenu_Home.Click += new System.EventHandler(this._xAxisMenu_ScrollHome_Click);
			// 
			// _xAxisMenu_End
			// 
			this._xAxisMenu_End.Name = "_xAxisMenu_End";
			resources.ApplyResources(this._xAxisMenu_End, "_xAxisMenu_End");
			this._xAxisMenu_End.Click += new System.EventHandler(this._xAxisMenu_ScrollEnd_Click);
			// 
			// _xAxisMenu_RestoreTracking
			// 
			this._xAxisMenu_RestoreTracking.Name = "_xAxisMenu_RestoreTracking";
			resources.ApplyResources(this._xAxisMenu_RestoreTracking, "_xAxisMenu_RestoreTracking");
			this._xAxisMenu_RestoreTracking.Click += new System.EventHandler(this._xAxisMenu_RestoreTracking_Click);
			// 
			// _xMenuSeparatorXAxisLabels
			// 
			this._xMenuSeparatorXAxisLabels.Name = "_xMenuSeparatorXAxisLabels";
			resources.ApplyResources(this._xMenuSeparatorXAxisLabels, "_xMenuSeparatorXAxisLabels");
			// 
			// _xAxisMenu_ShowXLabels
			// 
			this._xAxisMenu_ShowXLabels.Checked = true;
			this._xAxisMenu_ShowXLabels.CheckOnClick = true;
			this._xAxisMenu_ShowXLabels.CheckState = System.Windows.Forms.CheckState.Checked;
			this._xAxisMenu_ShowXLabels.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._xAxisMenu_ShowXLabels.Name = "_xAxisMenu_ShowXLabels";
			resources.ApplyResources(this._xAxisMenu_ShowXLabels, "_xAxisMenu_ShowXLabels");
			this._xAxisMenu_ShowXLabels.Click += new System.EventHandler(this._xAxisMenu_ShowXAxisLabels_Click);
			// 
			// _xAxisMenu_SightPointSeparator
			// 
			this._xAxisMenu_SightPointSeparator.Name = "_xAxisMenu_SightPointSeparator";
			resources.ApplyResources(this._xAxisMenu_SightPointSeparator, "_xAxisMenu_SightPointSeparator");
			// 
			// _xAxisMenu_ShowSightPoint
			// 
			this._xAxisMenu_ShowSightPoint.CheckOnClick = true;
			this._xAxisMenu_ShowSightPoint.Name = "_xAxisMenu_ShowSightPoint";
			resources.ApplyResources(this._xAxisMenu_ShowSightPoint, "_xAxisMenu_ShowSightPoint");
			this._xAxisMenu_ShowSightPoint.Click += new System.EventHandler(this._xAxisMenu_ShowSightPoint_Click);
			// 
			// _xAxisMenu_RemoveSightPoint
			// 
			this._xAxisMenu_RemoveSightPoint.Name = "_xAxisMenu_RemoveSightPoint";
			resources.ApplyResources(this._xAxisMenu_RemoveSightPoint, "_xAxisMenu_RemoveSightPoint");
			this._xAxisMenu_RemoveSightPoint.Click += new System.EventHandler(this._xAxisMenu_SightPointRemove_Click);
			// 
			// _xAxisMenu_SightPointIsOrigin
			// 
			this._xAxisMenu_SightPointIsOrigin.Checked = true;
			this._xAxisMenu_SightPointIsOrigin.CheckOnClick = true;
			this._xAxisMenu_SightPointIsOrigin.CheckState = System.Windows.Forms.CheckState.Checked;
			this._xAxisMenu_SightPointIsOrigin.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this._xAxisMenu_SightPointIsOrigin.Name = "_xAxisMenu_SightPointIsOrigin";
			resources.ApplyResources(this._xAxisMenu_SightPointIsOrigin, "_xAxisMenu_SightPointIsOrigin");
			this._xAxisMenu_SightPointIsOrigin.Click += new System.EventHandler(this._xAxisMenu_SightPointIsOrigin_Click);
			// 
			// _saveFileDialog
			// 
			this._saveFileDialog.DefaultExt = "bmp";
			resources.ApplyResources(this._saveFileDialog, "_saveFileDialog");
			this._saveFileDialog.FilterIndex = 2;
			// 
			// _colorDialog
			// 
			this._colorDialog.FullOpen = true;
			this._colorDialog.SolidColorOnly = true;
			// 
			// _printDialog
			// 
			this._printDialog.Document = this._printDocument;
			this._printDialog.UseEXDialog = true;
			// 
			// _pageSetupDialog
			// 
			this._pageSetupDialog.Document = this._printDocument;
			// 
			// _tmrDeferredUpdate
			// 
			this._tmrDeferredUpdate.Interval = 500;
			this._tmrDeferredUpdate.Tick += new System.EventHandler(this._TmrDeferredUpdate_Tick);
			// 
			// _contextMenu
			// 
			this._contextMenu.Name = "_contextMenu";
			resources.ApplyResources(this._contextMenu, "_contextMenu");
			// 
			// GraphControl
			// 
			this.AllowDrop = true;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add(this._mainTableLayoutPanel);
			resources.ApplyResources(this, "$this");
			this.Name = "GraphControl";
			this.Load += new System.EventHandler(this._GraphControl_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this._GraphControl_Paint);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this._GraphControl_KeyDown);
			this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this._GraphControl_MouseWheel);
			this._splitContainer.Panel1.ResumeLayout(false);
			this._splitContainer.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this._splitContainer)).EndInit();
			this._splitContainer.ResumeLayout(false);
			this._yTableLayoutPanel.ResumeLayout(false);
			this._gxTableLayoutPanel.ResumeLayout(false);
			this._yMenu.ResumeLayout(false);
			this._mainTableLayoutPanel.ResumeLayout(false);
			this._mainTableLayoutPanel.PerformLayout();
			this._toolStrip.ResumeLayout(false);
			this._toolStrip.PerformLayout();
			this._xMenu.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
