namespace GraphComponent
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Text;
    using System.Windows.Forms;
    using Libraries.Drawing;
    using Libraries.Signals;
    using GraphComponent.Helpers;
    using System.Drawing.Text;
    using Libraries.Themes;

    /// <summary>
    /// Default signal graph plotter. Signal data is rendered as a plain line connected by the specified line style.
    /// </summary>
	/// <remarks>
	/// It does not actually hold any data, all data control belongs to the sub plotter that this plotter uses
	/// <para>Plotters' responsibilities are:
	/// <list type="bullet">
	/// <item><description>Maintain pens for drawing (it use Themes to manage it)</description></item>
	/// <item><description>Draw markers/labels/comments</description></item>
	/// <item><description>Find the best point of actual signal for given place on the screen</description></item>
	/// <item><description>Responds for different interactive actions on the screen</description></item>
	/// </list>
	/// Typically for all tasks the <see cref="SubPlotter"/> is used, that is used as actual data holder, and it allows to separate 
	/// work with data w/o ahving other functionality.
	/// </para>
	/// </remarks>
	public class Plotter : IPlotter
    {
        /// <summary>
        /// Canonical empty plotter
        /// </summary>
		public static readonly Plotter Empty = _CreateEmptyPlotter();

		/// <summary>
		/// Clip code
		/// </summary>
		public enum ClipCode
		{
			/// <summary>
			/// Cohen–Sutherland outcode bits. Left/Right and Bottom/Top are exclusive pairs, so a
			/// code holds at most one of each; the combined names cover every corner.
			/// </summary>
			None = 0,
			Left = 1,
			Right = 2,
			Bottom = 4,
			BottomLeft = Bottom | Left,
			BottomRight = Bottom | Right,
			Top = 8,
			TopLeft = Top | Left,
			TopRight = Top | Right,
		}

		protected LineStyle   _lineStyle = LineStyle.Linear;
		SubPlotterIntf        _subPlotter;
		ThemePen              _themePen;
		BrushDescrModif       _themePenToBrush = BrushDescrModif.CreateBrushFromPenModif();

		bool _disposed = false;

		/// <summary>
		/// Constructs a <see cref="Plotter"/>.
		/// </summary>
		public Plotter(ThemePen themePen)
		{
			// A null pen falls back to a blue pen, so _themePen is never null here.
			if (themePen == null)
				_themePen = new ThemePen(Color.Blue);
			else
				_themePen = themePen;
		}

		/// <summary>
		/// Copies all configuring properties from the <paramref name="template"/> plotter to the new instance.
		/// <para>Sub-plotter is NOT copied, it is assigned to what it is in the template, including <see langword="null"/>.</para>
		/// </summary>
		/// <param name="template">The template to copy from.</param>
		public Plotter(Plotter template)
		{
			this.LineStyle = template.LineStyle;
			// A theme pen (with ID) is shared; an ID-less pen is cloned so a colour change on the
			// copy leaves the template untouched.
			if (template._themePen.ID == null)
				_themePen = (ThemePen)template._themePen.Clone();
			else
				_themePen = template._themePen;
				
			// A present sub-plotter is cloned; null stays null.
			SubPlotterAdaptor = template.SubPlotterAdaptor == null ? null : template.SubPlotterAdaptor.Clone();
		}

		/// <summary>
		/// No sub-plotter, so every delegating member of Empty returns its default (null ranges,
		/// true from DrawGraph).
		/// </summary>
		static Plotter _CreateEmptyPlotter()
		{
			return new Plotter(new ThemePen(Color.Blue));
		}
			
		/// <summary>
		///   <para>Use this function to copy the current <see cref="IPlotter"/> to a new instance.</para>
		/// </summary>
		/// <remarks>
		///   <para>Not all the current <see cref="IPlotter"/> data has to be necessarily copied to the new instance.
		///         Only configuring properties should be copied. However it is precisely specified by real <see cref="IPlotter"/> implementation.</para>
		/// </remarks>
		/// <seealso cref="IPlotter" />
		/// <returns>
		///   <para>Never <see langword="null" />.</para>
		/// </returns>
		public virtual IPlotter Clone()
		{
			return new Plotter(this);
		}

		/// <summary>
		/// <para>Gets or sets the <see cref="Libraries.Themes.ThemePen" /> for this <see cref="Plotter" />.</para>
		/// </summary>
		/// <remarks>
		/// <para>By default this property is automatically created when this <see cref="Plotter" /> is constructed.</para>
		/// </remarks>
		public ThemePen ThemePen
		{
			get { return _themePen; }
			set { _themePen = value; }
		}

		/// <summary>
		/// Actually uses <see cref="ThemePen"/> to provide brush for various GDI+ operations.
		/// </summary>
		public BrushDescr ThemePenToBrush
		{
			// Built from the current pen on every read, so it follows Color changes.
			get { return _themePenToBrush.GetBrush(_themePen.Info); }
		}

		/// <summary>
		/// Gets or sets the sub plotter.
		/// </summary>
		/// <value>
		/// The sub plotter.
		/// </value>
		public SubPlotterIntf SubPlotterAdaptor
		{
			get { return _subPlotter; }
			set { _subPlotter = value; }
		}

		/// <summary>
		/// <para>Fills out the <see cref="MarkerPosInfo.Text" /> property to the specified <see cref="MarkerPosInfo" />.</para>
		/// </summary>
		/// <param name="pos">An information on current position.</param>
		/// <param name="xAxis">The X axis.</param>
		/// <param name="yAxisNameOverride">The name override for Y axis.</param>
		/// <param name="comment">The comment.</param>
		/// <remarks>
		/// <para>Information from <see cref="Plotter.FindNearestPoint" /> function could be used to provide the <paramref name="pos" />
		///     parameter which is the best point closest to the cursor.</para>
		/// <para>This function provides plot specific information that will be actually used to draw the <see cref="Marker" />.</para>
		/// </remarks>
		public virtual void FillMarkerText(MarkerPosInfo pos, Axis xAxis, string yAxisNameOverride, string comment)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(xAxis.Name);
			sb.Append(" = ");
			// ScaleOffset is removed for display: Position.X = 105 with offset 5 shows 100.
			sb.Append(xAxis.FormatValue(pos.Position.X - xAxis.ScaleOffset, xAxis.ValueFormater));

			if (!string.IsNullOrEmpty(xAxis.Units))
				sb.Append(' ').Append(xAxis.Units);
			sb.AppendLine();
			Axis yAxis = pos.ConnectedGraph.Axis;
			// A blank or whitespace-only override falls back to the graph name.
			if (yAxisNameOverride != null && yAxisNameOverride.Trim().Length > 0)
				sb.Append(yAxisNameOverride);
			else
				sb.Append(pos.ConnectedGraph.Graph.Name);
			sb.Append(" = ");
			sb.Append(yAxis.FormatValue(pos.Position.Y - yAxis.ScaleOffset, yAxis.ValueFormater));
			// Y units follow the value directly, without the space used for X units.
			if (!string.IsNullOrEmpty(pos.ConnectedGraph.Graph.Units))
				sb.Append(pos.ConnectedGraph.Graph.Units);
			if (!string.IsNullOrEmpty(comment))
				sb.AppendLine().Append(comment);
			pos.Text = sb.ToString();
		}

		/// <summary>
		///   <para>Gets the current points data range.</para>
		/// </summary>
		/// <param name="full_data_range">Rectangle specifying the whole graph data range.</param>
		/// <param name="full_sensor_range">Rectangle specifying the graph sensor range.</param>
		/// <remarks>
		///   <para>This function could be called with the <see cref="Plotter.Empty"/>,
		///     which returned values should be <see langword="null" /> both.</para>
		/// </remarks>
		public virtual void GetDataRange(out RectD full_data_range, out RectD full_sensor_range)
		{
			if (SubPlotterAdaptor != null)
				SubPlotterAdaptor.Plotter.GetDataRange(out full_data_range, out full_sensor_range);
			else
				full_data_range = full_sensor_range = null;
		}

		/// <summary>
		/// Clears the cache points.
		/// </summary>
		public virtual void ClearCachePoints()
		{ }

		/// <summary>
		/// Updates data in this <see cref="Plotter"/> by passing the request on to the sub plotter.
		/// </summary>
		/// <param name="xAxis">An <see cref="Axis"/> which specifies an input domain.</param>
		/// <param name="bForceUpdate">
		///   if set to <see langword="true"/> -- the plotter should drop cache and
		///        re-calculate all the data; if set to <see langword="false"/> -- it is permitted to use
		///        the cached data when possible.
		/// </param>
		/// <param name="fin">A <see cref="DelayedFinalizer"/>, which allows to queue another finalizer used to complete updating.</param>
		/// <param name="asyncAbort">Could be used to monitor if something decided to stop updating data.
		///        Useful when user resizes the form during the re-calculation</param>
		public virtual void UpdateData(Axis xAxis, bool bForceUpdate, DelayedFinalizer fin, AbortFlag asyncAbort)
		{
			// asyncAbort must not be null; an abort raised before this call skips the update.
			if (SubPlotterAdaptor != null && !asyncAbort.Aborted)
				SubPlotterAdaptor.Plotter.UpdateData(xAxis, bForceUpdate, fin, asyncAbort);
		}

		/// <summary>
		/// Draws this <see cref="Plotter"/> using the specified coordinate rectangle and graphics.
		/// </summary>
		/// <param name="gg">The graphics to draw to.</param>
		/// <param name="xAxis">The X <see cref="Axis"/>.</param>
		/// <param name="yAxis">The Y <see cref="Axis"/>.</param>
		/// <param name="rtWindow">The coordinate rectangle.</param>
		/// <returns><see langword="true"/> if we can draw anything; <see langword="false"/> if we can not actually draw anything.
		/// </returns>
		public virtual bool DrawGraph(DrawBuffer gg, Axis xAxis, Axis yAxis, Rectangle rtWindow)
		{
			// With no sub-plotter the result stays true.
			bool bRes = true;
			if (SubPlotterAdaptor != null)
				bRes &= SubPlotterAdaptor.Plotter.DrawGraph(gg, xAxis, yAxis, rtWindow);

			return bRes;
		}

		/// <summary>
		/// Gets the number of coordinate points, which this <see cref="Plotter"/> should display now.
		/// </summary>
		/// <value>
		/// The number of coordinate points, which this <see cref="Plotter"/> should display now.
		/// </value>
		public virtual long PointsCnt
		{
			get { return 0; }
		}

		/// <summary>
		/// <para>Gets or sets the type of the line style.</para>
		/// </summary>
		/// <remarks>
		/// <para>Could be re-implemented in the special <see cref="IPlotter"/>.</para>
		/// <para>Note that the actual drawing of a plotter could be controlled
		///     not by this property. An implementation of a custom <see cref="IPlotter"/>
		///     could ignore this property, allowing it to always be set to
		///     some particular value.</para>
		/// </remarks>
		public virtual LineStyle LineStyle
		{
			get { return _lineStyle; }
			set { _lineStyle = value; }
		}

		/// <summary>
		///   <para>Gets or sets the <see cref="Plotter"/> color.</para>
		/// </summary>
		/// <value>
		///   <para>The color to paint this <see cref="Plotter"/>.</para>
		/// </value>
		/// <remarks>
		///   <para>Note that the actual drawing of a plotter could be controlled
		///     not by this property. An implementation of a custom <see cref="IPlotter"/>
		///     could ignore this property, allowing it to always be set to
		///     some particular value.</para>
		/// </remarks>
		public Color Color
		{
			get { return _themePen.Info.Color; }
			set
			{
				// A themed pen is replaced by a new ID-less pen instead of being edited, so other
				// users of that theme pen keep their colour.
				PenDescr pen_descr = _themePen.Info.Clone();
				pen_descr.Color = value;
				if (_themePen.ID != null)
					_themePen = new ThemePen(null, _themePen.Name, pen_descr);
				else
					_themePen.Info = pen_descr;
			}
		}

		/// <summary>
		/// Releases all resources used by this <see cref="Plotter"/>.
		/// </summary>
		public virtual void Dispose()
		{
			// SubPlotterAdaptor is cleared, so a second Dispose does not dispose the sub-plotter
			// again.
			_disposed = true;
			if (SubPlotterAdaptor != null)
				SubPlotterAdaptor.Dispose();
			SubPlotterAdaptor = null;
		}

		#region Helper functions

		/// <summary>
		/// Gets the <see cref="ClipCode"/> of the specified coordinate with respect to the <paramref name="clipRect"/>.
		/// </summary>
		/// <param name="clipRect">The clip rectangle.</param>
		/// <param name="x">The X-fine coordinate.</param>
		/// <param name="y">The Y-fine coordinate.</param>
		/// <returns>
		/// The <see cref="ClipCode" /> for given <paramref name="x"/> and <paramref name="y"/>
		/// with respect to the <paramref name="clipRect" />.
		/// </returns>
		public static ClipCode GetClipCode(RectD clipRect, double x, double y)
		{
			// Comparisons are strict, so points on an edge count as inside. Bottom is the lower Y
			// bound, so Y grows toward Top. With Left 0, Right 10, Bottom 0, Top 5: (-1, 7) gives
			// TopLeft.
			var res = 0;
			if (x < clipRect.Left)		res |= (int)ClipCode.Left;
			else if (x > clipRect.Right)	res |= (int)ClipCode.Right;
			if (y < clipRect.Bottom)		res |= (int)ClipCode.Bottom;
			else if (y > clipRect.Top)	res |= (int)ClipCode.Top;
			return (ClipCode)res;
		}

		/// <summary>
		/// Clips the line specified by the <paramref name="x0"/>, <paramref name="y0"/>, <paramref name="x1"/>, <paramref name="y1"/>
		/// using the <paramref name="clipRect"/>.
		/// <para>See http://en.wikipedia.org/wiki/Cohen%E2%80%93Sutherland_algorithm to understand the idea of the algorithm.</para>
		/// </summary>
		/// <param name="clipRect">The clip rectangle.</param>
		/// <param name="x0">The line start X.</param>
		/// <param name="y0">The line start Y.</param>
		/// <param name="x1">The line end X.</param>
		/// <param name="y1">The line end Y.</param>
		/// <returns>
		/// <see langword="true" /> if there is anything to display; otherwise <see langword="false" />.
		/// </returns>
		public static bool ClipLine(RectD clipRect, ref double x0, ref double y0, ref double x1, ref double y1)
		{
			double dx = x1 - x0,
			       dy = y1 - y0;

			// A zero-length line is visible only if its point is inside.
			if (dx == 0 && dy == 0) 
				return GetClipCode(clipRect, x0, y0) == ClipCode.None;
			
			// Slopes come from the original endpoints and stay valid, because clipping moves
			// points along the same line. A zero slope is never used: if dx == 0, both ends share
			// any Left/Right bit and are rejected first (likewise for dy).
			double cdy=0,cdx=0;
			if (dx != 0)
				cdy = dy/dx;
			if (dy != 0)
				cdx = dx/dy;

			int c0, c1; 
			c0 = (int)GetClipCode(clipRect, x0, y0);
			c1 = (int)GetClipCode(clipRect, x1, y1);

			bool swaped = false;

			// Each endpoint needs at most two edge clips, so four passes are enough; the final
			// codes decide the result.
			for (int w = 0; w < 4; ++w)
			{
				// Both inside: accept. A shared outside bit means both ends lie beyond the same
				// edge: reject.
				if (c0 == 0 && c1 == 0 || (c0&c1) != 0) 
					break;

				// Point 0 is always the one clipped; swaped tracks the parity so the original
				// direction is restored afterwards.
				if (c0 == 0)
				{
					swaped = !swaped;

					var tmp = c0;
					c0 = c1;
					c1 = tmp;
					
					double tmpCoord = x0;
					x0 = x1;
					x1 = tmpCoord;
					
					tmpCoord = y0;
					y0 = y1;
					y1 = tmpCoord;
				}
				if ((c0 & (int)ClipCode.Left) != 0)
				{
					// With Left 0 and a line from (-2, 1) to (2, 3): cdy = 0.5, y0 = 1 + 2 * 0.5 =
					// 2, so point 0 becomes (0, 2).
					y0 += (clipRect.Left - x0)*cdy;
					x0 = clipRect.Left;
				}
				else if ((c0 & (int)ClipCode.Right) != 0)
				{
					y0 += (clipRect.Right	- x0)*cdy;
					x0 = clipRect.Right;
				}
				else if ((c0 & (int)ClipCode.Bottom) != 0)
				{
					x0 += (clipRect.Bottom	- y0)*cdx;
					y0 = clipRect.Bottom;
				}
				else if ((c0 & (int)ClipCode.Top) != 0)
				{
					x0 += (clipRect.Top		- y0)*cdx;
					y0 = clipRect.Top;
				}

				c0 = (int)GetClipCode(clipRect, x0, y0);
			}

			if (swaped)
			{
				var tmp = x0;
				x0 = x1;
				x1 = tmp;
				tmp = y0;
				y0 = y1;
				y1 = tmp;
			}

			return c0 == 0 && c1 == 0;
		}

		/// <summary>
		/// The base plotter never finds a point; dist2 = int.MaxValue lets any real candidate win.
		/// </summary>
		public virtual bool FindNearestPoint(System.Drawing.Point ptCur, Axis xAxis, GraphWrapper connectedGraph, int spyX, int spyY, string yAxisNameOverride, out MarkerPosInfo pos, out int dist2)
		{
			pos = null;
			dist2 = int.MaxValue;
			return false;
		}

		#endregion
	}
}
