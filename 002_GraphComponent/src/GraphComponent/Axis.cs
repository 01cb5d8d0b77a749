namespace GraphComponent
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Libraries;
	using Libraries.Drawing;
	using Libraries.Globalization;
	using Libraries.Serialization;
	using Libraries.Signals;
	using Libraries.Themes;

	/// <summary>Maintains graphs, measurement tools.</summary>
	public class Axis : IAxis, IDisposable, ISerializer, IComparable<Axis>
	{
		#region Delegates

		public delegate void OnMeasToolInserted(int pos, AxisMeasureTool tool);
		public delegate void OnMeasToolRemoved(AxisMeasureTool tool);

		#endregion

		#region Public

		/// <summary>User data attached to the axis.</summary>
		public object Tag;

		#region Title

		#region Name

		/// <summary>Gets or sets axis name.</summary>
		/// <remarks>
		/// <para>Axis name and Units become visible in scale header and users understand what this data are. If the name is not set and the axis holds exactly one graph, the name of that graph is used.</para>
		/// </remarks>
		public string Name
		{
			// An explicit null falls back to the single graph's name; an empty string set here is
			// kept and hides that fallback.
			get { return _name ?? (_graphs.Count == 1 ? _graphs[0].Name : string.Empty); }
			set { _name = value; }
		}

		#endregion

		#region Units

		/// <summary>Gets or sets axis units.</summary>
		/// <remarks>
		/// <para>Axis name and units become visible in scale header and users understand what this data are.</para>
		///	<para>If the units property returns empty string then measurement tools will show their measurements without units abbreviation, that is something like this "256 dB" will look like this "256".</para>
		///	<para>If the units are not set and the axis holds exactly one graph, the units of that graph are used.</para>
		/// </remarks>
		public virtual string Units
		{
			get { return _units != null ? _units : (_graphs.Count == 1) ? _graphs[0].Units : string.Empty; }
			set { _units = value; }
		}

		#endregion

		#region Text

		/// <summary>This is the main description of the axis, showed in scale header.</summary>
		/// <remarks>By default axis text is a concatenation of Name+', '+Units, simply use this property to redefine it.</remarks>
		public string Text
		{
			get
			{
				// An explicitly set text wins; with exactly one graph the graph's own text is used
				// instead of Name and Units.
				if (_text != null)
					return _text;
				//

				if (_graphs.Count == 1)
					return _graphs[0].Graph.ToString();
				//

				var n = Name;
				var u = Units;

				if (string.IsNullOrEmpty(n))
					return u ?? string.Empty;
				//

				if (string.IsNullOrEmpty(u))
					return n ?? string.Empty;
				//

				return n + ", " + u;
			}
			set { _text = value; }
		}

		#endregion

		#region Image/ImageSize

		/// <summary>
		/// <para>Returns the image that is a part of the axis scale header.</para>
		/// <para>Set it to null to remove the image from the axis header.</para>
		/// </summary>
		/// <remarks><para>Max supported image size is 64x64 px, any attempt to set something that has greater width or height will rise exception.</para></remarks>
		public System.Drawing.Image Image
		{
			get
			{
				return (_graphs.Count == 1 && _image == null) ? _graphs[0].Image : _image; // use _graphs[0].Image if the axis doesn't have own image
			}
			set
			{
				if (_image == value)
					return;

				if (value != null && (value.Width > 64 || value.Height > 64))
					throw new ArgumentException("Max supported image size is 64x64 px.", "value");

				// The old size is read before the image changes so the event can report both
				// sizes.
				var oldSize = ImageSize;

				if (_image != null)
					_image.Dispose();

				// A clone is stored, so the caller keeps ownership of the image passed in and this
				// axis disposes only its own copy.
				_image = value != null ? (System.Drawing.Image)value.Clone() : null;
				var newSize = ImageSize;

				if (ImageModified != null)
					ImageModified(this, oldSize, newSize);
			}
		}

		/// <summary>Returns size of axis image (from Image property). If no image - 16x16 size is returned.</summary>
		public System.Drawing.Size ImageSize
		{
			get
			{
				var image = Image;

				return image != null ? image.Size : new System.Drawing.Size(16, 16);
			}
		}

		/// <summary>Draws the image in a given rectangle. If the image is null, fills the background of this rectangle with specified override color.</summary>
		public void DrawImage(DrawBuffer g, System.Drawing.Rectangle r, BrushDescr backgroundColorOverride)
		{
			var image = Image;

			if (image != null)
			{
				// Padding is never negative, so an image larger than the rectangle is clipped from
				// the top left instead of centered.
				var padX = Math.Max(0, (r.Width  - image.Width)  / 2);
				var padY = Math.Max(0, (r.Height - image.Height) / 2);

				r.Inflate(-padX, -padY); // center the image if it smaller then the provided rectangle

				g.DrawImageUnscaledAndClipped(image, r);
			}
			else
				g.FillRectangle(backgroundColorOverride, r);
		}

		/// <summary>Enumeration of axis image changed events.</summary>
		public delegate void ImageModifiedDelegate(Axis axis, System.Drawing.Size oldSize, System.Drawing.Size newSize);
		/// <summary>Raises when axis image changes one way or another.</summary>
		public event ImageModifiedDelegate ImageModified; // used for header's dirty rendering

		#endregion

		#region Vertical

		/// <summary>Axis is either vertical (likes adjusters) or horizontal (likes indicators)</summary>
		public bool Vertical
		{
			get { return _vertical; }
		}

		#endregion

		#region LimitUnits

		private Mult _limitUnitsMax = Mult.Pico;
		private Mult _limitUnitsMin;

		/// <summary>Sets the minimum value for units displayed in axis header.</summary>
		public Mult LimitUnitsMin
		{
			get { return _limitUnitsMin; }
			set
			{
				if (value == Mult.Count)
					throw new ArgumentOutOfRangeException();

				_limitUnitsMin = value;
			}
		}

		/// <summary>Sets the maximum value for units displayed in axis header.</summary>
		public Mult LimitUnitsMax
		{
			get { return _limitUnitsMax; }
			set
			{
				if (value == Mult.Count)
					throw new ArgumentOutOfRangeException();

				_limitUnitsMax = value;
			}
		}

		#endregion Graph.Axes.Units

		#endregion

		#region Graphs

		/// <summary>Graphs assigned to this axis.</summary>
		public IList<GraphWrapper> Graphs
		{
			get { return _graphs.AsReadOnly(); }
		}

		/// <summary>Only graphs with Visible=true property value.</summary>
		public List<GraphWrapper> VisibleGraphs
		{
			get { return _graphs.FindAll(graph => graph.Visible); }
		}

		/// <summary>Returns range of all graphs on axis. Range is null if there are no samples on the axis.</summary>
		public virtual RangeD Range
		{
			get
			{
				var min = double.PositiveInfinity;
				var max = double.NegativeInfinity;

				foreach (var graph in VisibleGraphs)
				{
					if (graph.Range == null)
						continue;
					//

					if (min > graph.Range.Min)
						min = graph.Range.Min;
					//

					if (max < graph.Range.Max)
						max = graph.Range.Max;
				}

				// With no visible graph that has a range, min stays above max and null is
				// returned.
				return max >= min ? new RangeD(min, max) : null;
			}
		}

		/// <summary>Summary of all WorldRect's in axis' graphs.</summary>
		public virtual RectD WorldRect
		{
			get
			{
				var left   = double.PositiveInfinity;
				var right  = double.NegativeInfinity;
				var bottom = double.PositiveInfinity;
				var top    = double.NegativeInfinity;

				foreach (var graph in VisibleGraphs)
				{
					if (graph.WorldRect == null)
						continue;
					//

					if (left   > graph.WorldRect.Left)
						left   = graph.WorldRect.Left;

					if (right  < graph.WorldRect.Right)
						right  = graph.WorldRect.Right;

					if (bottom > graph.WorldRect.Bottom)
						bottom = graph.WorldRect.Bottom;

					if (top    < graph.WorldRect.Top)
						top    = graph.WorldRect.Top;
				}

				// An empty horizontal or vertical extent collapses to 0..0 instead of returning
				// infinities.
				if (right < left)
				{
					left = 0;
					right = 0;
				}
				//

				if (top < bottom)
				{
					bottom = 0;
					top = 0;
				}
				//

				return new RectD(left, right, bottom, top);
			}
		}
		
		#endregion

		#region IAxisElement u_X_u

		/// <summary>If this axis holds no graphs with Visible=true, then axis is not visible.</summary>
		public bool Visible
		{
			get { return _visibleGraphsCount > 0; }
		}
		
		#endregion

		#region _.Axes.DiscreteAxis

		/// <summary>By default this property returns true. For DiscreteAxis this property must return false.</summary>
		public virtual bool HasZero
		{
			get { return true; }
		}

		/// <summary>Specifies if delta measurements are allowed on this axis. By default this property returns true.</summary>
		public virtual bool AllowDeltaMeasurement
		{
			get { return true; }
		}

		#endregion

		#region _state

		/// <summary>Constructs class from its properties.</summary>
		public Axis(bool vertical)
		{
			_InitializeLocalizations();

			_vertical = vertical;
			_tracker = new AxisTracker(this);

			_ResetView();

			ScaleHeaderEnabled = !vertical;
			ScaleHeaderVisible = !vertical;
			//

			LocalizationMan.OnCultureChanged += _UpdateResources;
			_UpdateResources();
		}

		/// <summary>Constructs the object from its properties.</summary>
		public Axis(bool vertical, Mult limitUnitsMin, Mult limitUnitsMax)
			: this(vertical)
		{
			_limitUnitsMin = limitUnitsMin;
			_limitUnitsMax = limitUnitsMax;
		}

		/// <summary>Copy constructor.</summary>
		protected Axis(Axis template, bool cloneGraphs)
		{
			// simple
			_name  = template._name;
			_units = template._units;

			_vertical = template._vertical;

			// view
			_minValue = template._minValue;
			_maxValue = template._maxValue;
			_scaleOffs = template._scaleOffs;
            _bound = template._bound;

			_length = template._length;
			_offs = template._offs;
			_zoom = template._zoom;

			_minZoom = template._minZoom;
			_maxZoom = template._maxZoom;

            _limitUnitsMin = template._limitUnitsMin;
            _limitUnitsMax = template._limitUnitsMax;

			_tracker = template._tracker.Clone(this);
			_precision = template._precision;

			// scale
			ShowZeroArrow = template.ShowZeroArrow;
			ShowZeroLevel = template.ShowZeroLevel;

			ScaleHeaderEnabled = template.ScaleHeaderEnabled;
			ScaleHeaderVisible = template.ScaleHeaderVisible;

			_headerMax = template._headerMax;
			_headerMin = template._headerMin;

			_scaleTickSize = template._scaleTickSize;
			_scaleSubTickSize = template._scaleSubTickSize;

			// own image override
			if (template._image != null)
				_image = (System.Drawing.Image)template._image.Clone();

			// label
			Label = template.Label;
			LabelRow = template.LabelRow;

			// measurement tools
			foreach (var tool in template._measTools)
				_measTools.Add((AxisMeasureTool)tool.Clone(this));

			// graphs
			_visibleGraphsCount = 0;

			// The visible count is rebuilt from the copied graphs so it matches what this clone
			// holds.
			if (cloneGraphs)
				foreach (var graph in template._graphs)
				{
					if (graph.Visible)
						_visibleGraphsCount++;

					_graphs.Add(new GraphWrapper(graph, this));
				}
			//

			LocalizationMan.OnCultureChanged += _UpdateResources;
			_UpdateResources();
		}

		#endregion _state

		#region Dispose()/Disposed

		/// <summary>Calls Dispose() on all objects connected to the axis.</summary>
		public virtual void Dispose()
		{
			if (_disposed)
				return;
			//

			_disposed = true;

			_scaleTicks.Clear();

			var ct = _measTools.Count;
			// Tools are removed from the end so the indices of the remaining ones stay valid while
			// the list shrinks.
			while (--ct >= 0)
				RemoveMeasTool(_measTools[ct], true);
			//

			LocalizationMan.OnCultureChanged -= _UpdateResources;

            if (_image != null)
                _image.Dispose();
            
			_image = null;
			//

			var graphs = _graphs;

			// The list is swapped first so graph disposal cannot change the collection being
			// enumerated.
			_graphs = new List<GraphWrapper>();
			
			foreach (var graph in graphs)
				graph.Dispose();
			//

			_visibleGraphsCount = 0;
		}

		/// <summary>Object disposed.</summary>
		public bool Disposed { get { return _disposed; } }
		
		#endregion Dispose()

		#region Clone()

		/// <summary>Clones the object. For internal use only.</summary>
		public virtual object Clone(bool cloneGraphs)
		{
			return new Axis(this, cloneGraphs);
		}
		#endregion Clone()

		#region SerializeProperties()/DeserializeProperties()

		/// <summary>Serializes this object.</summary>
		public virtual void SerializeProperties(Serializer s)
		{
			// The serializer must be created for this object; written fields must match the read
			// order in DeserializeProperties and the sizes in GetSize.
			if (s.ParentObject != this)
				throw new ArgumentException("Serializer must be created from this object!", "s");
			//

			// version 1
			s.Write(Version);

			// simple
			s.Write(_name);
			s.Write(_units);
			s.Write(_text);

			s.Write(_vertical);

			// view
			s.Write(_modified);

			s.Write(_length);
            s.Write(_bound);
			s.Write(_minValue);
			s.Write(_maxValue);
			s.Write(_gridStep);

			s.Write(_offs);
			s.Write(_zoom);

			s.Write(_minZoom);
			s.Write(_maxZoom);

			s.Write(_tracker);
			s.Write(_scaleOffs);

			s.Write(_scaleTickSize);
			s.Write(_scaleSubTickSize);

			s.Write(_precision);

			// scale header
			s.Write(ScaleHeaderEnabled);
			s.Write(ScaleHeaderVisible);

			s.Write(_headerMin);
			s.Write(_headerMax);
            
			s.Write(_themeBrush);

			// meas tools
			s.Write(_measTools.Count);

			for (var k = 0; k < _measTools.Count; k++)
				s.Write(_measTools[k]);
		}

		/// <summary>Deserializes this object.</summary>
		public virtual void DeserializeProperties(Deserializer s)
		{
			var Version = s.ReadInt32();

			if (Version >= 1) // version 1
			{
				// simple
				_name = s.ReadString();
				_units = s.ReadString();
				_text = s.ReadString();

				_vertical = s.ReadBoolean();

				// view
				_modified = s.ReadBoolean();

				_length = s.ReadInt32();
                _bound = s.ReadInt32();
				_minValue = s.ReadDouble();
				_maxValue = s.ReadDouble();
				_gridStep = s.ReadDouble();

				_offs = s.ReadDouble();
				_zoom = s.ReadDouble();

				_minZoom = s.ReadDouble();
				_maxZoom = s.ReadDouble();

				_tracker = s.Read<AxisTracker>();
				_scaleOffs = s.ReadDouble();

				_scaleTickSize = s.ReadInt32();
				_scaleSubTickSize = s.ReadInt32();

				_precision = s.ReadDouble();

				// scale header
				ScaleHeaderEnabled = s.ReadBoolean();
				ScaleHeaderVisible = s.ReadBoolean();

				_headerMin = s.ReadString();
				_headerMax = s.ReadString();

				_themeBrush = s.Read<ThemeBrush>();
				
				// meas tools
				var nmeas = s.ReadInt32();
				// Each tool read back is attached through AddMeasTool, so MeasToolInserted fires
				// for each one.
				for (var k = 0; k < nmeas; k++)
					AddMeasTool(s.Read<AxisMeasureTool>());
			}
			//

			_UpdateResources();
		}

		#endregion SerializeProperties()/DeserializeProperties()

		#region ISerializer u_'Serializer'_u

		#region GetVersion()

		/// <summary>Serialization version of the object.</summary>
		public virtual int GetVersion()
		{
			return Version;
		}

		#endregion GetVersion()

		#region GetTypeId()

		/// <summary>Type ID for Serialization library.</summary>
		public virtual int GetTypeId()
		{
			return TypeID;
		}

		#endregion GetTypeId()

		#region GetSize()

		/// <summary>Full size in bytes of this object.</summary>
		public virtual int GetSize()
		{
			var sz = Serializer.GetSize(Version);

			// simple
			sz += Serializer.GetSize(_name);
			sz += Serializer.GetSize(_units);
			sz += Serializer.GetSize(_text);

			sz += Serializer.GetSize(_vertical);

			// view
			sz += Serializer.GetSize(_modified);

			sz += Serializer.GetSize(_length);
            sz += Serializer.GetSize(_bound);
			sz += Serializer.GetSize(_minValue);
			sz += Serializer.GetSize(_maxValue);
			sz += Serializer.GetSize(_gridStep);

			sz += Serializer.GetSize(_offs);
			sz += Serializer.GetSize(_zoom);

			sz += Serializer.GetSize(_minZoom);
			sz += Serializer.GetSize(_maxZoom);

			sz += Serializer.GetSize(_tracker);
			sz += Serializer.GetSize(_scaleOffs);

			sz += Serializer.GetSize(_scaleTickSize);
			sz += Serializer.GetSize(_scaleSubTickSize);

			sz += Serializer.GetSize(_precision);

			// scale header
			sz += Serializer.GetSize(ScaleHeaderEnabled);
			sz += Serializer.GetSize(ScaleHeaderVisible);

			sz += Serializer.GetSize(_headerMin);
			sz += Serializer.GetSize(_headerMax);
            
			sz += Serializer.GetSize(_themeBrush);

			// meas tools
			sz += Serializer.GetSize(_measTools.Count);

			foreach (var tool in _measTools)
				sz += tool.GetSize();

			return sz;
		}

		#endregion GetSize()

		#region Serialize()

		/// <summary>Serializes the object.</summary>
		public void Serialize(System.IO.BinaryWriter binWriter)
		{
			Serializer.Serialize(this, binWriter);
		}

		#endregion Serialize()

		#endregion

		#region _.Graph.Axes.Axis.IComparable

		/// <summary>Compares two axes with respect to their SortKey property using ordinal string comparison.</summary>
		public int CompareTo(Axis axis)
		{
			return string.CompareOrdinal(_sortKey, axis.SortKey);
		}

		#endregion
		
		#region _.Axes.Axis.View

		#region ViewState

		/// <summary>Gets or sets current scaling and position of the axis.</summary>
		public AxisViewState ViewState
		{
			get { return new AxisViewState(this); }
			set
			{
				// A state taken from another axis, or an invalid one, is ignored.
				if (value.Axis != this || !value.Valid)
					return;
				//

				SetView(value.MinValue, value.MaxValue, _bound, _length - _bound);
			}
		}

		#endregion

		#region length/resize

		/// <summary>Array length in pixels or, namely for horizontal axis the property returns screen width of the axis, that is right-left=length.</summary>
		public int Length
		{
			get { return _length; }
			protected set { _length = value; }
		}

		/// <summary>Space in pixels at both ends of the axis that is not used for displaying the view range.</summary>
		public int Bound
		{
			get { return _bound; }
			protected set { _bound = value; }
		}

		/// <summary>Resize the axis to specified length and bound. The current view range is kept between the bounds.</summary>
		public virtual bool Resize(int length, int bound)
		{
			if (length <= 0 || bound < 0)
				return false; // unsupported mode

			// we must be able to show all of the graph with at least 1 pixel for each point
			var maxBound = (length - 1)/2;

			// the graph bound changed
			if (bound > maxBound)
				bound = maxBound;
			//

			if (_length == length && _bound == bound)
				return true; // nothing to update
			//

			var value1 = ScreenToValue(_bound);
			var value2 = ScreenToValue(_length - _bound);

			_length = length;
			_bound = bound;

			SetView(value1, value2, _bound, _length - _bound);

			return true;
		}

		#endregion length/resize

		#region MinValue/MaxValue

		/// <summary>Current values across the axis represented by the view.</summary>
		/// <remarks>
		/// If axis is horizontal, MinValue represents the left border while MaxValue is the right border.
		/// If axis is vertical, MinValue - is the bottom border and MaxValue - is the top border value on the axis.
		/// </remarks>
		public virtual double MinValue
		{
			get { return _minValue; }
		}

		/// <summary>Current values across the axis represented by the view.</summary>
		/// <remarks>
		/// If axis is horizontal, MinValue represents the left border while MaxValue is the right border.
		/// If axis is vertical, MinValue - is the bottom border and MaxValue - is the top border value on the axis.
		/// </remarks>
		public virtual double MaxValue
		{
			get { return _maxValue; }
		}

		/// <summary>Recalculate MinValue and MaxValue in accordance with current axis view.</summary>
		protected virtual void _UpdateAxisViewRange()
		{
			// Vertical axes grow upward, so pixel 0 is the top and maps to the maximum while pixel
			// Length maps to the minimum.
			var minValue = ScreenToValue(_vertical ? _length : 0);
			var maxValue = ScreenToValue(_vertical ? 0 : _length);

			if (_minValue == minValue && _maxValue == maxValue)
				return;
			//

			_minValue = minValue;
			_maxValue = maxValue;

			_modified = true;
		}

		#endregion MinValue/MaxValue

		#region value/pixel scale

		/// <summary>Defines horizontal shift of the axis values in "canvas offset" pixels. This property is for internal use.</summary>
		protected double Offs
		{
			get { return _offs; }
			private set
			{
				// An offset outside [-double.MaxValue/2; double.MaxValue/2] resets the view
				// instead of being stored.
				if (!_IsValid(value))
				{
					_ResetView();
					return;
				}
				//

				if (_offs == value)
					return;
				//

				_offs = value;
				_UpdateAxisViewRange();
			}
		}

		/// <summary>Amount of "canvas offset" pixels displayed per 1 unit on the axis. This property is for internal use.</summary>
		protected double Zoom
		{
			get { return _zoom; }
			private set
			{
				// Zero zoom would make ScreenToValue divide by zero, so it and out-of-range values
				// reset the view to -10..10.
				if (!_IsValid(value) || value == 0)
				{
					_ResetView();
					return;
				}
				//

				var minZoom = _vertical ? -_MaxZoom : _minZoom;
				var maxZoom = _vertical ? -_minZoom : _MaxZoom;

				value = Math.Min(Math.Max(value, minZoom), maxZoom);

				if (_zoom == value)
					return;
				//

				_zoom = value;
				_UpdateAxisViewRange();
			}
		}

		#endregion value/pixel scale

		#region zoom

		/// <summary>Defines min bound of the axis zoom feature. In other words how big fragment of user data could he see looking at the axis.</summary>
		/// <remarks>Values that are not greater than zero are ignored.</remarks>
		public double MinZoom
		{
			get { return _minZoom; }
			set
			{
				if (value > 0)
					_minZoom = value;
			}
		}

		/// <summary>Defines max bound of the axis zoom feature. In other words how small fragment of user data could he see looking at the axis.</summary>
		/// <remarks>Values that are not greater than zero are ignored.</remarks>
		public double MaxZoom
		{
			get { return _maxZoom; }
			set
			{
				if (value > 0)
					_maxZoom = value;
			}
		}

		/// <summary>Calculates max zoom value: the smaller of MaxZoom and length/10/Precision.</summary>
		protected double _MaxZoom
		{
			get
			{
				// Besides MaxZoom, zoom is capped so that one Precision step takes at most a tenth
				// of the axis length; e.g. length 500 and precision 0.01 cap it at 5000 px per
				// unit.
				return Math.Min(
					_maxZoom,
					(_length / 10.0) / _precision					
				);
			}
		}

		#endregion zoom

		#region methods

		/// <summary>Makes axis start from -10 an end in +10.</summary>
		/// <remarks>This method doesn't clear graph content, because some functions might use it to reset axis.</remarks>
		protected virtual void _ResetView()
		{
			SetView(-10, 10, 0, _length);
		}

		/// <summary>Converts pixel cooridinate on the axis to axis value.</summary>
		/// <remarks>
		/// <para>By default ScreenToValue(pixel) returns (pixel-Offset)/Zoom.</para>
		/// <para>Derived classes may override this function.</para>
		/// </remarks>
		public virtual double ScreenToValue(double pixel)
		{
			return (pixel - _offs) / _zoom;
		}

		/// <summary>Converts value to pixel coordinate on the axis, works like ValueToScreenSaturated, but can return NaN or inf and/or coordinate out of [-32768;+32767] range.</summary>
		/// <remarks>
		/// <para>By default ValueToScreen(value) returns value*Zoom+Offset.</para>
		/// <para>Derived classes may override this function.</para>
		/// </remarks>
		public virtual double ValueToScreen(double value)
		{
			return value * _zoom + _offs;
		}

		/// <summary>Converts value to pixel coordinate on the axis, works like ValueToScreen, but can't return any pixel out of [-32768; 32767] range.</summary>
		public virtual double ValueToScreenSaturated(double value)
		{
			if (double.IsNegativeInfinity(value) || double.IsNaN(value))
				return -32768;
			//

			if (double.IsPositiveInfinity(value))
				return 32767;
			//

			var pos = ValueToScreen(value);

			if (pos > 32767)
				return 32767;
			//

			if (pos < -32768)
				return -32768;
			//

			return pos;
		}

		/// <summary>Returns how many units of axis represent one pixel on screen</summary>
		/// <param name="axisValue">Changes value to calculate precision, because an axis is probably twisted. If you don't know value set it to double.NaN.</param>
		public virtual double GetPixelWeight(double axisValue)
		{
			return Math.Abs(1.0 / Zoom);
		}

		/// <summary>Shifts graph horizontally by pixels.</summary>
		public virtual void ScrollView(double pixels)
		{
			if (!Check.Valid(pixels))
				return;
			//

            _modified = true;
			Offs = _offs - pixels;
		}

		/// <summary>Scales view up/down _ relative to _center_ pixel.</summary>
		/// <param name="mult">is pixel multipier: ValueToScreen(valueXY) is multiplied by mult, valueX = ScreenToValue(_center_)</param>
		public virtual void ZoomView(double mult, double center)
		{
			if (mult == 1)
				return; // no changes this case

			// Non-positive factors would flip or collapse the axis and are rejected, as are values
			// outside half the double range.
			if (!_IsValid(mult) || mult <= 0)
			{
				var message = "Allowed range is [double.MinValue / 2, double.MaxValue / 2] due to internal constraints";

				throw new ArgumentOutOfRangeException("mult", mult, message);
			}
			//

			var value = ScreenToValue(center);

			Zoom *= mult;
			ScrollView(ValueToScreen(value) - center);
		}

		/// <summary>Sets the view like if there are two pairs of corresponding pixels and values. The axis (and the graph on it) must be stretched between these two pixels and the corresponding values.</summary>
		/// <param name="value1">Some coordinate on the axis (a border) matching pixel1</param>
		/// <param name="value2">Some coordinate on the axis (another border) matching pixel2</param>
		/// <param name="pixel1">Horizontal position on the component view area</param>
		/// <param name="pixel2">Horizontal position on the component view area</param>
		public virtual void SetView(double value1, double value2, int pixel1, int pixel2)
		{
			// The view is marked modified even when invalid values make the method return early.
			_modified = true;

			if (!_IsValid(value1) || !_IsValid(value2))
				return;
			//

			if (pixel1 > pixel2)
			{
				// swap these values, since pixel1 is supposed to represent
				// the left border of the area, but it is not

				var pixel = pixel1;

				pixel1 = pixel2;
				pixel2 = pixel;
			}
			//

            if (value1 > value2 != _vertical)
			{
				// swap these values, since value1 is supposed to represent
				// the left border of the area, but it is not

				var tmp = value1;

				value1 = value2;
				value2 = tmp;
			}
			//

			if (pixel1 != pixel2 && value1 != value2)
				Zoom = (pixel2 - pixel1) / (value2 - value1);
			//

			ScrollView(ValueToScreen((value1 + value2) / 2) - (pixel1 + pixel2) / 2.0);
		}

		#endregion methods

		#endregion _.Axes.Axis.View

		#region tracking

		#region GridTicks/ScaleTicks

		/// <summary>Returns sequentely ordered and readonly <i>grid scale ticks</i>.</summary>
		public IList<ScaleTick> GridTicks
		{
			get
			{
				var ticks = new List<ScaleTick>();

				foreach (var tick in _scaleTicks)
				{
					if (tick.IsGrid)
						ticks.Add(tick);
				}

				return ticks.AsReadOnly();
			}
		}

		/// <summary>Returns sequentely ordered and readonly <i>scale ticks</i>.</summary>
		public IList<ScaleTick> ScaleTicks { get { return _scaleTicks.AsReadOnly(); } }

		#endregion

		#region Tracker

		/// <summary>Control that is allso used for Axis.MeasureTools.</summary>
		public AxisTracker Tracker
		{
			get { return _tracker; }
			set
			{
				if (value == null)
					value = new AxisTracker(this);
				//

				if (value.Axis != this)
					throw new Exception("Can't set axis tracker that belongs to another axis!");
				//

				_tracker = value;
			}
		}

		#endregion Graph.Axes.Axis.Tracking.TrackerButton

		#region FindScaleTickValueAt

		/// <summary>Finds scale tick value from ScaleTicks collection nearest to the value.</summary>
		public bool FindScaleTickValueAt(double axisValue, int distance, out double result)
		{
			ScaleTick tick;
			//

            tick = new ScaleTick();
			tick.Value = axisValue;
			tick.Position = ValueToScreen(axisValue);

			try
			{
				// BinarySearch relies on _scaleTicks being ordered by Value, which UpdateScale
				// keeps by adding ticks in ascending order; ticks compare by Value only, Position
				// is ignored.
				var index = _scaleTicks.BinarySearch(tick);
				//

				if (index >= 0)
				{
					// this mean exact match was found
					result = _scaleTicks[index].Value;
					return true;
				}
				//

				// result is a two-complement code of position where this tick must be inserted
				index = ~index;

				// prev item if not a bound of the collection
				var dist1 = index > 0 ? Math.Abs(tick.Position - _scaleTicks[index - 1].Position) : double.PositiveInfinity;

				// next item if not a bound of the collection
				var dist2 = index < _scaleTicks.Count ? Math.Abs(_scaleTicks[index].Position - tick.Position) : double.PositiveInfinity;

				// Distances are in pixels; on a tie the lower tick wins because the second check
				// uses a strict comparison.
				if (dist1 <= distance && dist1 <= dist2)
				{
					result = _scaleTicks[index - 1].Value;
					return true;
				}
				//

				if (dist2 <= distance && dist2 < dist1)
				{
					result = _scaleTicks[index].Value;
					return true;
				}
			}
			catch (Exception)
			{
			}
			//

			result = double.NaN;
			return false;
		}

		#endregion Graph.Axes.Axis.Tracking.FindScaleTickValueAt

		#region UpdateScale

		/// <summary>Rounds the step up to 1, 2, 5 or 10 times a power of ten and returns the number of sub steps for it.</summary>
		public static double CorrectStep(double step, out int subSteps)
		{
			if (step == 0)
			{
				subSteps = 10;
				return 1;
			}
			//

			var negative = step < 0;

			if (negative)
				step = -step;
			//

			var exponent = (int)Math.Floor(Math.Log10(step));
			var result = Math.Pow(10, exponent);

			// Ceiling makes the factor 1..10, so exactly 1 keeps the base with 2 sub steps and
			// anything above 5 moves up to the next power of ten.
			subSteps = (int)Math.Ceiling(step / result);

			if (subSteps > 5)
			{
				subSteps = 10;
				result *= 10;
			}
			else if (subSteps > 2)
			{
				subSteps = 10;
				result *= 5;
			}
			else if (subSteps > 1)
			{
				subSteps = 10;
				result *= 2;
			}
			else
				subSteps = 2;

			return negative ? -result : result;
		}

		/// <summary>Rebuilds the scale ticks if the view has been modified since the last update.</summary>
		public virtual void UpdateScale()
		{
			if (!_modified)
				return;
			//

			_modified = false;
			_scaleTicks.Clear();

			int subSteps;
			// The grid step is chosen so one major step spans about 50 pixels; e.g. zoom 3 px/unit
			// gives 50/3 = 16.7, rounded up by CorrectStep to 20 with 10 sub steps.
			_gridStep = CorrectStep(Math.Abs(50.0 / _zoom), out subSteps);

			// Ticks are built in scale space (value minus ScaleOffset) so labels show shifted
			// values, while positions are mapped back by adding the offset.
			var min = _minValue - _scaleOffs;
			var max = _maxValue - _scaleOffs;
			var subStep = _gridStep / subSteps;

			// Starts at the grid multiple at or below the view minimum, so the first tick may lie
			// left of or below the visible area; count adds one to cover the far end.
			var value = Math.Floor(min / _gridStep) * _gridStep;
			var count = (int)Math.Ceiling((max - min) / _gridStep) + 1;

			for (var k = 0; k < count; k++)
			{
				var tick = new ScaleTick();

				tick.Value = value;
				tick.Position = ValueToScreen(value + _scaleOffs);
				tick.Size = _scaleTickSize;
				tick.Text = FormatValue(value);
				tick.IsMajor = true;
				tick.IsGrid = true;
				// A major tick counts as zero when it is within one sub step of zero, which
				// absorbs the rounding drift from repeated additions of the grid step.
				tick.IsZero = Math.Abs(tick.Value) < subStep;

				_scaleTicks.Add(tick);

				if (subSteps > 1)
				{
					var subValue = tick.Value;

					for (var n = 1; n < subSteps; n++)
					{
						subValue += subStep;

						var subTick = new ScaleTick();

						subTick.Value = subValue;
						subTick.Position = ValueToScreen(subValue + _scaleOffs);
						subTick.Size = _scaleSubTickSize;

						// With 10 sub steps the fifth one is the midpoint; with 2 sub steps the
						// loop runs once and that tick is also the midpoint.
						if (n * 2 == subSteps)
							subTick.Size += 2; // middle sub tick is longer
						//

						subTick.Text = "";

						_scaleTicks.Add(subTick);
					}
				}
				//

				value += _gridStep;
			}
		}

		#endregion UpdateScale

		#endregion tracking

		#region ScaleOffset

		private double _scaleOffs = 0;

		/// <summary>This offset is added when scale labels are drawn and the values are formatted.</summary>
		public double ScaleOffset
		{
			get { return _scaleOffs; }
			set
			{
				if (_scaleOffs == value)
					return;
				//

				if (!_IsValid(value))
				{
					var message = "Allowed range is [double.MinValue / 2, double.MaxValue / 2] due to internal constraints";

					throw new ArgumentOutOfRangeException("ScaleOffset", value, message);
				}
				//

				_scaleOffs = value;

				_modified = true;
			}
		}
		#endregion ScaleOffset

		#region ScaleTickSize/ScaleSubTickSize

		private int _scaleTickSize = 8; // pixels
		private int _scaleSubTickSize = 6; // pixels

		/// <summary>Scale Ticks length in pixels.</summary>
		/// <remarks>
		/// <para> Equals 8 by default.</para>
		/// </remarks>
		public int ScaleTickSize
		{
			get { return _scaleTickSize; }
			set
			{
				if (value >= 0)
					_scaleTickSize = value;
				//
				// in others cases set the property has no effect.
			}
		}

		/// <summary>Scale subtick length.</summary>
		/// <remarks>
		/// <para>Equals 6 by default.</para>
		/// </remarks>
		public int ScaleSubTickSize
		{
			get { return _scaleSubTickSize; }
			set
			{
				if (value >= 0)
					_scaleSubTickSize = value;
				//
				// in others cases set the property has no effect.
			}
		}
		#endregion ScaleTickSize/ScaleSubTickSize

		#region ShowZeroArrow/ShowZeroLevel

		/// <summary>Show zero axis label mark.</summary>
		public bool ShowZeroArrow { get; set; }

		/// <summary>Show zero value on axis area.</summary>
		public bool ShowZeroLevel { get; set; }

		/// <summary>Returns true if there is zero label and mouse is over the label.</summary>
		public bool IsMouseOverZeroArrow(int mousePosition, int distance)
		{
			if (!ShowZeroArrow || mousePosition < 0 || mousePosition >= Length)
				return false;
			//

			return Math.Abs(ValueToScreenSaturated(0) - mousePosition) <= distance;
		}

		/// <summary>Returns true if the zero level is shown and lies within the axis length.</summary>
		public bool IsZeroLevelVisible(out int pixel)
		{
			// Saturation keeps the int cast in range; when the zero level is hidden, -1 makes the
			// check below fail.
			pixel = (ShowZeroLevel) ? unchecked((int)ValueToScreenSaturated(0.0)) : -1;

			return (pixel >= 0 && pixel < Length);
		}

		#endregion ShowZeroArrow/ShowZeroLevel

		#region Precision

		/// <summary>Limit for minimum possible value of the Precision property. If Precision is less than that, it will be corrected.</summary>
		public static double PrecisionLimit { get { return 1e-12; } }
		/// <summary>Number of maximum possible decimal digits in graph precision value; should correspond to PrecisionLimit value.</summary>
		public static int PrecisionLimitDecimals { get { return 12; } }

		/// <summary>Sets graph precision: the minimum step value that graph scale tick can have.</summary>
		/// <remarks>Valid range is [PrecisionLimit;1].</remarks>
		public virtual double Precision
		{
			get { return _precision; }
			set
			{
				// float.MinValue is taken as a request for the smallest precision and then raised
				// to PrecisionLimit below.
				if (value == float.MinValue)
					value = 0;
				else if (value < 0 || value > 1)
					throw new ArgumentOutOfRangeException();

				_precision = Math.Max(value, PrecisionLimit);
				// Rounding to 12 decimals removes binary noise such as 0.1+0.2 so
				// PrecisionDecimals gives stable counts.
				_precision = Math.Round(_precision, PrecisionLimitDecimals);
			}
		}

		/// <summary>Returns number of decimals in graph precision property value.</summary>
		public int PrecisionDecimals { get { return GetPrecisionDecimals(_precision); } }

		/// <summary>Calculates decimal digits after comma for a given precision.</summary>
		private static int GetPrecisionDecimals(double precision)
		{
			precision = ValidatePrecision(precision);

			return Math.Min(
					Math.Max(
						(int)-Math.Floor(Math.Round(Math.Log10(precision), 5)),
						0
					),
					15
				);
		}

		/// <summary>Corrects the parameter if it is improper.</summary>
		private static double ValidatePrecision(double precision)
		{
			if (double.IsNaN(precision) || double.IsInfinity(precision))
				precision = 1;
			//

			if (precision < 0)
				precision = -precision;
			//

			return precision;
		}
		#endregion Graph.Axes.Axis.Precision

		#region headers

		/// <summary>Specifies if the scale header of this axis is visible.</summary>
		public bool ScaleHeaderVisible { get; set; }

		/// <summary>Specifies if this scale header will have buttons that allow to manage it. For example user can change scale unit prefixes.</summary>
		public bool ScaleHeaderEnabled { get; set; }

		/// <summary>For internal use, some sort abstract scale value formatting.</summary>
		public string HeaderMin { get { return _headerMin; } }

		/// <summary>For internal use, some sort abstract scale value formatting.</summary>
		public string HeaderMax { get { return _headerMax; } }

		#endregion headers

		#region Format*

		/// <summary>Formats the value with a precision that matches one pixel of the current view.</summary>
		public virtual string FormatValueByView(double axisValue)
		{
			var precision = GetPixelWeight(axisValue);

			// Rounds the pixel weight down to a power of ten; e.g. 0.037 units per pixel becomes
			// 0.01, giving two decimals.
			precision = Math.Pow(10, Math.Floor(Math.Log10(precision)));

			return FormatValue(axisValue, precision);
		}

		/// <summary>Formats an ugly double-precision value to a nice looking string.</summary>
		public virtual string FormatValue(double axisValue, ValueFormater format = null)
		{
			if (format == null)
				return FormatValue(axisValue, _precision);

			return format.ValueToString(axisValue);
		}

		/// <summary>Formats an ugly double-precision value to a nice looking string depending on a given precision.</summary>
		/// <remarks>Precision can be overridden, because FormatValueByView for example can alter the result by simply
		/// changing decimals count after comma.</remarks>
		public virtual string FormatValue(double axisValue, double precision)
		{
			if (double.IsInfinity(axisValue) || double.IsNaN(axisValue))
				return axisValue.ToString(CultureInfo.InvariantCulture);
			//

			precision = ValidatePrecision(precision);

			var negative = axisValue < 0;

			if (negative)
				axisValue = -axisValue;
			//

			double value;

			// Below 1 the value is rounded to decimals; at or above 1 it is rounded to a multiple
			// of the precision, e.g. 1234 with precision 100 gives 1200.
			if (precision < 1)
			{
				var decimals = GetPrecisionDecimals(precision);
				value = Math.Round(axisValue, decimals);
			}
			else
				value = Math.Round(axisValue / precision) * precision;

			// Values smaller than half a precision step are shown as a plain "0" with no prefix.
			if (value < precision / 2)
				return "0";
			//

			var n1 = Math.Min((int)_limitUnitsMin, (int)_limitUnitsMax);
			var n2 = Math.Max((int)_limitUnitsMin, (int)_limitUnitsMax);

			for (var k = n1; k <= n2; k++)
			{
				// The first prefix whose threshold the value reaches is used, and the last allowed
				// prefix is used for anything smaller. Example: 0.0042 with all prefixes allowed
				// skips k and unit (thresholds 1e3, 0.1), matches m at 1e-4 and prints "4.2m".
				if ((k == n2) || (_weight[k] < 1 && af[k] < value) || (_weight[k] >= 1 && af[k] <= value))
					return (negative ? "-" : "") + (value / _weight[k]).ToString("g7") + _prefix[k];
			}

			return "0"; // shouldn't ever get here
		}

		/// <summary>Tries to parse value back from a string obtained using any of FormatValue* functions.</summary>
		/// <returns>false if error occured and value = double.NaN.</returns>
		public virtual bool TryParse(string text, out double value)
		{
			// no-units parse
			var scale = 1.0;

			text = text.Trim(" \t".ToCharArray());

			// Only the first matching suffix is stripped; the unit entry is empty and skipped so
			// it cannot match every string.
			for (var k = 0; k < _prefix.Length; k++)
			{
				if (_prefix[k].Length == 0)
					continue;

				if (text.EndsWith(_prefix[k], StringComparison.Ordinal))
				{
					scale = _weight[k];

					text = text.Substring(0, text.Length - _prefix[k].Length);

					break;
				}
			}

			// replace comma
			text = text.Replace(',', '.');

			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				value = double.NaN;
				return false;
			}
			//

			value = value * scale;
			return true;
		}

		/// <summary>Formats the difference between two values the same way as a single scale value is formatted.</summary>
		public virtual string FormatValueDelta(double valueMax, double valueMin)
		{
			return FormatValueDelta(valueMax, valueMin, _precision);
		}

		/// <summary>See FormatValueDelta(double,double).</summary>
		public virtual string FormatValueDelta(double valueMax, double valueMin, double precision)
		{
			return FormatValue(valueMax - valueMin, precision);
		}

		#region formatting patterns

		protected string[] _prefix = new string[] { "T", "G", "M", "k", "", "m", "u", "n", "p" };
		protected double[] _weight = new double[] { 1e+12, 1e+9, 1e+6, 1e+3, 1, 1e-3, 1e-6, 1e-9, 1e-12 };

		// af[k] is the threshold value from which prefix k is used
		protected double[] af = new double[] { 1e+12, 1e+9, 1e+6, 1e+3, 1e-1, 1e-4, 1e-7, 1e-10, 1e-13 };

		#endregion formatting patterns

		#endregion Graph.Axes.Axis.Format*

		#region tools

		protected List<AxisMeasureTool> _measTools = new List<AxisMeasureTool>();

		/// <summary>Measurement tools attached to this axis.</summary>
		public IList<AxisMeasureTool> MeasTools
		{
			get { return _measTools.AsReadOnly(); }
		}

		#region CreateAxisMeasTool

		/// <summary>Creates measurement tool with specified theme.</summary>
		/// <param name="buttonText">Can be null, in that case there would be no button.</param>
		/// <param name="theme">Theme of the tool.</param>
		public virtual AxisMeasureTool AddMeasTool(Theme theme, string buttonText)
		{
			var tool = new AxisMeasureTool(this, theme, buttonText);

			AddMeasTool(tool);
			return tool;
		}

		/// <summary>Creates measurement tool without creating a button.</summary>
		/// <param name="theme">Theme of the tool.</param>
		public virtual AxisMeasureTool AddMeasTool(Theme theme)
		{
			var tool = new AxisMeasureTool(this, theme, null);

			AddMeasTool(tool);
			return tool;
		}

		/// <summary>Adds the measurement tool.</summary>
		public virtual AxisMeasureTool AddMeasTool(AxisMeasureTool tool)
		{
			if (tool == null)
				throw new ArgumentNullException("tool");
			//

			if (tool.Axis != this)
				throw new ArgumentException("Can't attach measurement tool that is attached to another axis!", "tool");
			//

			_measTools.Add(tool);
			//

			if (MeasToolInserted != null)
				MeasToolInserted(_measTools.Count - 1, tool);
			//

			return tool;
		}

		#endregion CreateAxisMeasTool

		#region RemoveMeasTool

		/// <summary>Removes the tool from axis.</summary>
		public void RemoveMeasTool(AxisMeasureTool tool)
		{
			RemoveMeasTool(tool, false);
		}

		/// <summary>Access to Axis.Tools from AxisTool is restricted by design, remove it with care.</summary>
		internal void RemoveMeasTool(AxisMeasureTool tool, bool disposing)
		{
			if (tool == null)
				throw new ArgumentNullException("tool");
			//

			if (tool.Axis != this || !_measTools.Contains(tool))
				return;
			//

			if (!disposing)
				tool.Collapsed = true; // more important for line measures then point measure
			//

			_measTools.Remove(tool);

			if (MeasToolRemoved != null)
				MeasToolRemoved(tool);
			//

			tool.Dispose();
		}

		#endregion RemoveMeasTool

		#region MeasToolInserted u_E_u/MeasToolRemoved u_E_u

		/// <summary>Occurs when measurement tool is inserted to the axis.</summary>
		public event OnMeasToolInserted MeasToolInserted;

		/// <summary>Occurs when measurement tool is removed from the axis.</summary>
		public event OnMeasToolRemoved MeasToolRemoved;

		#endregion MeasToolInserted u_E_u/MeasToolRemoved u_E_u

		#endregion Overlay tools

		#region _ Visual

		#region _.Axes.Axis.Visual.Enums

		/// <summary>Value formatting prefixes.</summary>
		public enum Mult
		{
			/// <summary>Tera.</summary>
			Tera, // A = 1e+12
			/// <summary>Giga.</summary>
			Giga, // A
			/// <summary>Mega.</summary>
			Mega, // A
			/// <summary>Kilo.</summary>
			Kilo, // A
			/// <summary>Unit.</summary>
			Unit, // 1
			/// <summary>Milli.</summary>
			Milli, // a
			/// <summary>Micro.</summary>
			Micro, // a
			/// <summary>Nano.</summary>
			Nano, // a
			/// <summary>Pico.</summary>
			Pico, // a  = 1e-12
			/// <summary>usage: foreach (Mult es in Enum.GetValues(typeof(Axis.Mult))) or if (++current == Mult.Count)</summary>
			Count
		}
		#endregion _.Axes.Axis.Visual.Enums

		#endregion _ Visual

		#region Color

		/// <summary>Color specific for purposes of AxisMeasureTool. </summary>
		public System.Drawing.Color Color
		{
			set
			{
				if (_themeBrush == null)
					_themeBrush = new ThemeBrush(value);

				else if (value != _themeBrush.Info.Color)
				{
					var descr = _themeBrush.Info.Clone();

					descr.Color = value;

					// A brush without an ID is changed in place; a themed brush is replaced so the
					// shared theme element is not modified.
					if (_themeBrush.ID == null)
						_themeBrush.Info = descr; // brush descr reusage is generally bad
					//
					else
						_themeBrush = new ThemeBrush(null, _themeBrush.Name, descr); // brush descr reusage is generally bad
				}
			}
		}

		#endregion

		#region ManagingStyles

		/// <summary>Returns brush override if it has been set, otherwise if the axis had only 1 graph uses the pen of that graph.</summary>
		public BrushDescr BrushDescr 
		{
			get
			{
				if (_themeBrush != null)
					return _themeBrush.Info;
				//

				if (_graphs.Count == 1)
					return _graphs[0].Graph.ThemePenToBrush;
				//

				return null;
			}
		}

		#region ThemeBrush

		private ThemeBrush _themeBrush = null;
		private readonly PenDescrModif _penModifFromBrush = PenDescrModif.CreatePenFromBrushModif();

		/// <summary>For internal use.</summary>
		public ThemeBrush ThemeBrushOverride
		{
			get { return _themeBrush; }
			set { _themeBrush = value; }
		}

		/// <summary>Returns pen descriptor created from the theme brush that has been set, otherwise for 1-graph axis returns that graph pen.</summary>
		public PenDescr PenDescr
		{
			get
			{
				if (_themeBrush != null)
					return _penModifFromBrush.GetPen(_themeBrush.Info);
				//

				if (_graphs.Count == 1)
					return _graphs[0].ThemePen.Info;
				//
				
				return null;
			}
		}
		#endregion ThemeBrush

		#region Theme Manager

		/// <summary>Replaces the theme brush with the element of the same ID from the theme and updates the measurement tools.</summary>
		public void UpdateStyleFromTheme(Theme theme)
		{
			// Only theme brushes with an ID are refreshed from the theme; plain color overrides
			// stay as they are.
			if (_themeBrush != null && _themeBrush.ID != null)
				_themeBrush = theme.FindElementByID<ThemeBrush>(_themeBrush.ID);
			//

			foreach (var tool in MeasTools)
				tool.UpdateStyleFromTheme(theme);
		}

		#endregion Theme Manager
		#endregion ManagingStyles

		#endregion Public

		#region Private

		/// <summary>
		/// Values are restricted to half the double range so sums and differences in the view math
		/// cannot overflow to infinity.
		/// </summary>
		private static readonly RangeD _valid = new RangeD(-double.MaxValue / 2, double.MaxValue / 2);

		private string _name;
		private string _units;
		private string _text;

		private bool _vertical;
		private bool _disposed;

		protected bool _modified = true;
        private int _length = 1;
        private int _bound = 0;

		// value range of the view
		protected double _minValue;
		protected double _maxValue;
		protected double _gridStep;

		// offset (in pixels), zoom (pixels per unit)
        private double _offs;
        private double _zoom;
        private double _minZoom = 1e-8;
        private double _maxZoom = 1e+8;

		protected readonly List<ScaleTick> _scaleTicks = new List<ScaleTick>();
		private AxisTracker _tracker;

		public Libraries.ValueFormater ValueFormater;

		#region Image/ImageSize

		private System.Drawing.Image _image = null;

		#endregion Image/ImageSize

		public struct ScaleTick : IComparable<ScaleTick>
		{
			public double Value;
			public string Text;
			public double Position;
			public int Size;
			public bool IsMajor;
			public bool IsZero;
			public bool IsGrid;

			public int CompareTo(ScaleTick tick)
			{
				return Value.CompareTo(tick.Value);
			}

			public override string ToString()
			{
				return string.Format("Value={0}, Text='{1}', Position={2}", Value, Text, Position);
			}
		}

		#region Precision

		protected double _precision = PrecisionLimit;

		#endregion Graph.Axes.Axis.Precision

		#region Header

		protected string _headerMin = string.Empty;
		protected string _headerMax = string.Empty;

		#endregion header

		#region Label

		/// <summary>Axis label.</summary>
		public string Label;

		/// <summary>Row of the axis label.</summary>
		public int LabelRow;

		#endregion Label

		#region _.Axes.Axis.FingerPrint

		/// <summary>Collection that owns this axis.</summary>
		internal AxisCollection Owner;

		private int _index = -1;
		private int _indexVisible = -1;
		private int _visibleGraphsCount = 0;
		/// <summary>Key used for default sorting of axes.</summary>
		private string _sortKey = null;
		private List<GraphWrapper> _graphs = new List<GraphWrapper>();

		/// <summary>Index of the axis in its owner collection.</summary>
		public int Index { get { return _index; } internal set { _index = value; } }

		/// <summary>Index of the axis among the visible axes.</summary>
		public int IndexVisible { get { return _indexVisible; } internal set { _indexVisible = value; } }

		/// <summary>Number of graphs on axis with .Visible=true.</summary>
		public int VisibleGraphsCount { get { return _visibleGraphsCount; } internal set { _visibleGraphsCount = value; } } 
		
		/// <summary>Key used for default sorting of axes.</summary>
		public string SortKey
		{
			get { return _sortKey; }

			internal set
			{
				// Changing the key re-adds this axis to its owner so the owner collection stays
				// sorted.
				if (string.CompareOrdinal(value, _sortKey) == 0)
					return;
				//

				_sortKey = value;

				if (Owner != null)
				{
					var owner = Owner;

					owner.RemoveAt(_index, false);
					owner.Add(this);
				}
			}
		}

		/// <summary>Adds graph to the axis.</summary>
		/// <remarks>The specified graph must have the graph.Axis property set to this axis.</remarks>
		internal void AddGraph(GraphWrapper graph)
		{
			// find an index that keeps graphs sorted, after graphs with the same sort key
			var i = _graphs.BinarySearch(graph);
			//

			if (i < 0)
				i = ~i;
			else
				while (i < _graphs.Count && string.CompareOrdinal(_graphs[i].SortKey, graph.SortKey) == 0)
					i++;
			//

			_graphs.Insert(i, graph);
			//

			if (graph.Visible)
				VisibleGraphsCount++;
			//

			var sortKey = _graphs[0].SortKey;

			if (string.CompareOrdinal(sortKey, _sortKey) != 0)
				SortKey = sortKey;
			//
		}

		/// <summary>Removes the specified graph from the axis.</summary>
		/// <remarks>The specified graph must be owned by this axis.</remarks>
		internal void RemoveGraph(GraphWrapper graph)
		{
			if (_disposed)
				return;
			//

			var i = _graphs.FindIndex(item => ReferenceEquals(item, graph));

			if (i < 0)
				return;
			//

			if (graph.Visible)
				VisibleGraphsCount--;
			//

			_graphs.RemoveAt(i);

			// An axis left without graphs removes itself from its owner and is disposed.
			if (_graphs.Count == 0)
			{
				Owner.RemoveAt(Index, false);
				Dispose();
				return;
			}
			//

			var sortKey = _graphs[0].SortKey;

			if (string.CompareOrdinal(sortKey, _sortKey) != 0)
				SortKey = sortKey;
			//
		}

		#endregion Graph.Axes.Axis.FingerPrint

		#region Localization

		private static Libraries.Globalization.LocalizSentence localiz_Giga;
		private static Libraries.Globalization.LocalizSentence localiz_Kilo;
		private static Libraries.Globalization.LocalizSentence localiz_Mega;
		private static Libraries.Globalization.LocalizSentence localiz_Micro;
		private static Libraries.Globalization.LocalizSentence localiz_Milli;
		private static Libraries.Globalization.LocalizSentence localiz_Nano;
		private static Libraries.Globalization.LocalizSentence localiz_Pico;
		private static Libraries.Globalization.LocalizSentence localiz_Tera;

		/// <summary>Performs static initialization of the localization objects.</summary>
		private static void _InitializeLocalizations()
		{
			// The prefix sentences are static and shared by all axes; the lock keeps concurrent
			// constructors from creating them twice.
			lock (LocalizationMan.Inst)
			{
				if (localiz_Giga != null)
					return;
				//

				if (localiz_Giga == null) localiz_Giga = new LocalizSentence("en", "G"	, "ru", "Г"	, "de", "G"	);
				if (localiz_Kilo == null) localiz_Kilo = new LocalizSentence("en", "k"	, "ru", "к"	, "de", "k"	);
				if (localiz_Mega == null) localiz_Mega = new LocalizSentence("en", "M"	, "ru", "М"	, "de", "M"	);
				if (localiz_Micro == null) localiz_Micro = new LocalizSentence("en", "μ"	, "ru", "мк", "de", "μ"	);
				if (localiz_Milli == null) localiz_Milli = new LocalizSentence("en", "m"	, "ru", "м"	, "de", "m"	);
				if (localiz_Nano == null) localiz_Nano = new LocalizSentence("en", "n"	, "ru", "н"	, "de", "n"	);
				if (localiz_Pico == null) localiz_Pico = new LocalizSentence("en", "p"	, "ru", "п"	, "de", "p"	);
				if (localiz_Tera == null) localiz_Tera = new LocalizSentence("en", "T"	, "ru", "Т"	, "de", "T"	);
			}
		}

		protected virtual void _UpdateResources()
		{
			// Prefix strings come from the current culture, so formatting and TryParse follow the
			// language; this runs on every culture change.
			_InitializeLocalizations();
			_prefix[(int) Mult.Tera] = localiz_Tera.GetTranslation();
			_prefix[(int) Mult.Giga] = localiz_Giga.GetTranslation();
			_prefix[(int) Mult.Mega] = localiz_Mega.GetTranslation();
			_prefix[(int) Mult.Kilo] = localiz_Kilo.GetTranslation();
			_prefix[(int) Mult.Unit] = "";
			_prefix[(int) Mult.Milli] = localiz_Milli.GetTranslation();
			_prefix[(int) Mult.Micro] = localiz_Micro.GetTranslation();
			_prefix[(int) Mult.Nano] = localiz_Nano.GetTranslation();
			_prefix[(int) Mult.Pico] = localiz_Pico.GetTranslation();
		}

		#endregion Localization

		private static bool _IsValid(double value) { return _valid.Contains(value); }

		#region _.Axes.Axis.Display

		#region _modif
		
		internal double GridSize { get { return Math.Abs(_gridStep * _zoom); } }

		/// <summary>Current step in axis units that lines have.</summary>
		internal double GridStep { get { return _gridStep; } }

		#endregion Graph.Axes.Axis.Modif

		#endregion Display

		#region / Signal.Serialization / ISerializer / Serializer

		private const int Version = 1;
		private static readonly int TypeID = "GraphComponent.Graph.Axes.Axis".GetHashCode();

		#region Deserialization
		protected Axis() {}
		#endregion Deserialization

		#endregion Serializtion

		#endregion Private
	}
}
