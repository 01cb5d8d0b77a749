/*
 * Draws a header strip with one box per visible graph of the owning control, and each box holds
 * the graph's icon, its caption and, optionally, the current sight-point value. Before each paint
 * or height query, FillBoxes rebuilds the box contents from the owner's visible graphs and from
 * the latest sight-point list pushed by the owner's event. DrawPanel then gives all boxes one
 * shared width and draws each one with Draw. The mouse handlers reuse the box bounds stored by the
 * last layout to show a caption=value tooltip and to make a clicked graph active. Brushes, pens
 * and fonts are either bound to a theme by ID or kept locally, and they are saved through the
 * ISerializer members together with visibility.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;

namespace GraphComponent.Graph.Headers
{
    public class HeaderTool : Libraries.Serialization.ISerializer
	{
		/// <summary>
		/// Shared text layouts: a single line, centred vertically, cut with an ellipsis when the
		/// rectangle is too narrow.
		/// </summary>
		private static readonly StringFormat _captionFormat;
		private static readonly StringFormat _valueFormat;
		static HeaderTool()
		{
            _captionFormat = new StringFormat(StringFormatFlags.NoWrap);
				_captionFormat.LineAlignment = StringAlignment.Center;
                _captionFormat.Trimming = StringTrimming.EllipsisCharacter;
			// The copy constructor gives the value layout the same settings as the caption layout,
			// but as a separate StringFormat object.
			_valueFormat = new StringFormat( _captionFormat);
		}

		#region HeaderTool interface
		#region TheimElements
		/// <summary>
		/// Each element is either bound to a theme (non-null ID), so UpdateStyleFromTheme looks it
		/// up again, or is local (null ID), so it is kept and the colour setters edit it in place.
		/// </summary>
		public Libraries.Themes.ThemeBrush BackBrush;
		public Libraries.Themes.ThemeBrush TextBrush;
		public Libraries.Themes.ThemePen BorderPen;
		public Libraries.Themes.ThemePen ActiveBorderPen;
		public Libraries.Themes.ThemeFont CaptionFont;
		public Libraries.Themes.ThemeFont ValueFont;
		#endregion

		/// <summary>
		/// BoxSpan is the pixel gap that the width calculation reserves between boxes and at both
		/// ends. MinHeight is the lowest height GetHeight returns.
		/// </summary>
		private const int BoxSpan = 4;
		private const int MinHeight = 20;

		private readonly GraphControlImpl _owner;
		private bool _disposed = false;
		public bool Disposed { get { return _disposed; } }

		protected Libraries.Drawing.DoubleBufferPanel _panel;
		/// <summary>
		/// Creates the panel lazily. _CreatePanel also creates the tooltip, so the mouse handlers
		/// find _toolTip only after this getter has run once.
		/// </summary>
		internal Libraries.Drawing.DoubleBufferPanel Panel
		{
			get
			{
				if (_panel == null)
					_panel = _CreatePanel();
				return _panel;
			}
		}

		/// <summary>
		/// (-1,-1) means no remembered mouse position, so the next MouseMove always recomputes the
		/// tooltip.
		/// </summary>
		private Point _lastMouseLocation = new Point(-1, -1);
		private ToolTip _toolTip;
		private string _toolTipText;

		/// <summary>
		/// Subscribes to the owner's sight-point event, and Dispose unsubscribes. All theme
		/// elements are still null here, so UpdateStyleFromTheme fills each one with the header
		/// default from the owner's theme.
		/// </summary>
		internal HeaderTool(GraphControlImpl owner)
		{
			if (owner == null)
				throw new ArgumentNullException("owner");
			this._owner = owner;

			owner.SightPointDataChanged += SightPointDataChanged;

			UpdateStyleFromTheme(owner.Theme);
		}

		/// <summary>
		/// The constructor first resolves defaults from the new owner's theme.
		/// _CopyThemeElementsReferences then replaces them with this header's elements. The copy is
		/// marked modified.
		/// </summary>
		internal HeaderTool Clone(GraphControlImpl newOwner)
		{
			if (_disposed)
				throw new ObjectDisposedException("Header");
			var newObj = new HeaderTool(newOwner);
			newObj._CopyThemeElementsReferences((HeaderTool)this);
			newObj._viewType = this._viewType;
			newObj._visible = this._visible;
			newObj._modified = true;
			return newObj;
		}

		/// <summary>
		/// Calling Dispose a second time does nothing. Setting Visible to false here raises
		/// VisibleChanged if the header was shown, before the panel and tooltip are released.
		/// </summary>
		internal virtual void Dispose()
		{
			if (_disposed) return;
			_disposed = true;

			_owner.SightPointDataChanged -= SightPointDataChanged;
			Visible = false;
			if (_panel != null)
				_panel.Dispose();
			_panel = null;

			if (_toolTip != null)
				_toolTip.Dispose();
			_toolTip = null;
		}

		/// <summary>
		/// Tag points back to this header. Each handler checks that sender is the current _panel,
		/// so events from any other panel are ignored. The tooltip waits 100 ms before showing and
		/// stays up for 10 s.
		/// </summary>
		protected Libraries.Drawing.DoubleBufferPanel _CreatePanel()
		{
			var panel = new Libraries.Drawing.DoubleBufferPanel();
                panel.Tag = this;
                panel.Dock = DockStyle.Fill;
                panel.Margin = Padding.Empty;
                panel.Name = "HeaderPanel";
                panel.MouseLeave += _panel_MouseLeave;
                panel.MouseDown += _panel_MouseDown;
                panel.MouseMove += _panel_MouseMove;
				panel.MouseUp += _panel_MouseUp;

			_toolTip = new ToolTip();
				_toolTip.Active = true;

				_toolTip.AutoPopDelay = 10000;
				_toolTip.InitialDelay = 100;
				_toolTip.ReshowDelay = 100;
			_toolTip.SetToolTip(panel, null);
			return panel;
		}
			private void _panel_MouseLeave(object sender, EventArgs e)
				{
					// Hides the tooltip and clears the remembered position, so re-entering at the
					// same point still recomputes the text.
					if (sender != _panel) return;
					_toolTip.Active = false;
					_lastMouseLocation = new Point(-1, -1);
				}
			private void _panel_MouseMove(object sender, MouseEventArgs e)
			{
				if (sender != _panel) return;
						
					// mazanie toolTipu
					if(_lastMouseLocation == e.Location) return;
					// Hit-tests against the Bounds stored by the last DrawPanel. The text is the
					// caption, plus "=value" when the view includes values. Example: caption "Temp
					// [C]" with value "21.5" gives "Temp [C]=21.5".
					_lastMouseLocation = e.Location;
					_toolTipText = null;
					for (var i = 0; i < _boxes.Length; i++)
						if (_boxes[i].Bounds.Contains(e.Location))
						{
							_toolTipText = _boxes[i].Caption;
							if (ViewType == ViewTypes.Value ||
								ViewType == ViewTypes.CaptionAndValue)
								_toolTipText += "=" + _boxes[i].Value;
						}
					_toolTip.SetToolTip(_panel, _toolTipText);
					// The tooltip is active only while the pointer is over a box, because the text
					// is otherwise null.
					_toolTip.Active = !String.IsNullOrEmpty(_toolTipText);
			}
			private void _panel_MouseDown(object sender, MouseEventArgs e)
			{//aktivuje graf
				if (sender != _panel) return;
				// Only a left click activates a graph: the first box whose bounds contain the
				// point becomes the owner's active graph.
				if (e.Button != MouseButtons.Left) return;
					for (var i = 0; i < _boxes.Length; i++)
						if (_boxes[i].Bounds.Contains(e.Location))
						{
							_owner.Graphs.ActiveItem = (GraphWrapper)_boxes[i].Graph;
							return;
						}
			}
			private void _panel_MouseUp(object sender, MouseEventArgs e)
			{
				if (sender != _panel) return;
				// Clearing X breaks the same-location check in MouseMove, so the tooltip is
				// rebuilt at the release point.
				_lastMouseLocation.X = -1;
				_panel_MouseMove(sender, e);
			}

		/// <summary>
		/// Draws nothing when the header is hidden or has an empty area. FillBoxes runs first so
		/// that captions, values and the active flag are current.
		/// </summary>
		public void DrawPanel(Libraries.Drawing.DrawBuffer g, Rectangle clientRectangle)
		{
			if (!_visible || clientRectangle.Width <= 0 || clientRectangle.Height <= 0)
				return;

			FillBoxes();
			using (new Libraries.Drawing.DrawBuffer.Container(g))
			{
				Rectangle bounds = new Rectangle(0, 0, clientRectangle.Width, clientRectangle.Height);

				// After the translation, drawing uses local coordinates starting at (0,0), and the
				// clip keeps everything inside the client rectangle.
				g.TranslateTransform(clientRectangle.Left, clientRectangle.Top);
				g.SetClip(bounds, CombineMode.Intersect);

				g.FillRectangle(this.BackBrush.Info, bounds);
				// This is the widest box that still fits with n+1 gaps. Example: 400 px and 3
				// boxes give (400 - 4*4)/3 = 128.
				var boxWidth = _boxes.Length == 0 ? 0 :
					(clientRectangle.Width - (_boxes.Length + 1) * BoxSpan) / _boxes.Length;
				// If even that width is no more than two border widths, only the background is
				// painted and the boxes keep their old bounds.
				if (boxWidth > 2 * this.BorderPen.Info.Width)
				{
					// The shared width starts from the previous one, so it grows to the widest
					// preferred box and only becomes smaller when the cap is lower. Example:
					// previous 70, widest preferred 90, cap 128 gives 90.
					int width = this._boxWidth;
					for (int i = 0; i < _boxes.Length; i++)
						width = Math.Max(width, GetBoxPreferredSize(g, _boxes[i]).Width);
					width = Math.Min(width, boxWidth);
					_boxWidth = width;
					// The first box starts at x=1 and each next box is placed width+BoxSpan to the
					// right. With width 90 the boxes start at 1, 95 and 189. Bounds are written
					// into the array because the mouse handlers read them later.
					Rectangle rect = new Rectangle(1, 0, width, clientRectangle.Height);
					for (int i = 0; i < _boxes.Length; i++)
					{
						_boxes[i].Bounds = rect;
						rect.X += width + BoxSpan;
						Draw(g, _boxes[i]);
					}
				}
			}
		}

        #region ViewType
		/// <summary>
		/// ViewTypeChanged is raised only when the value actually changes.
		/// </summary>
		public event EventHandler ViewTypeChanged;
        private ViewTypes _viewType = ViewTypes.Caption;
        public ViewTypes ViewType
        {
            get { return _viewType; }
            set
            {
                if (_viewType == value)
                    return;
                _viewType = value;
                if (ViewTypeChanged != null)
                    ViewTypeChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// CaptionAndValue is Caption|Value, so FillBoxes tests only the Value bit with a bitwise
        /// AND.
        /// </summary>
        [Flags]
        public enum ViewTypes
        {
            Caption = 0x0001,
            Value = 0x0002,
            CaptionAndValue = 0x0003
        }
        #endregion
		#region GetPreferredSize
		/// <summary>
		/// _boxWidth is the shared box width that DrawPanel keeps between paints. AdvBoxLayout
		/// switches Draw to GetPartsOfBoxV2 and GetBoxPreferredSize to the matching size formula.
		/// </summary>
		private int _boxWidth = 0;
		public bool AdvBoxLayout = false;
		/// <summary>
		/// Reserves at least the width of five digits, so short values do not change the box size.
		/// A longer value is measured itself. The check compares character counts, not measured
		/// widths: "3.2" is measured as "00000", and "123456.7" is measured as it stands.
		/// </summary>
		internal Size GetValuePreferredSize(Libraries.Drawing.DrawBuffer g, Box box)
		{
			String valuewport = "00000";
			if (!String.IsNullOrEmpty(box.Value) &&
					box.Value.Length > valuewport.Length)
				valuewport = box.Value;
			return Size.Ceiling(g.MeasureString(valuewport, ValueFont.Info));
		}
		internal Size GetCaptionPreferredSize(Libraries.Drawing.DrawBuffer g, Box box)
		{
			// An empty or null caption is measured as "0", so the box still keeps the height of
			// one caption line.
			String captionwport = box.Caption;
			if (String.IsNullOrEmpty(captionwport))
				captionwport = "0";
			return Size.Ceiling(g.MeasureString(captionwport, CaptionFont.Info));
		}
        /// <summary>
        /// Adds the icon to the measured text for the current view. Example, Caption view: a 16x16
        /// icon and a 60x14 caption give 16+60+2 = 78 by max(16,14) = 16. With a 1 px border this
        /// becomes 80x18.
        /// </summary>
        internal Size GetBoxPreferredSize(Libraries.Drawing.DrawBuffer g, Box box)
        {
			var imgSize = box.Graph.ImageSize;
			var captionSize = GetCaptionPreferredSize(g, box);
			var valueSize = GetValuePreferredSize(g, box);

            var preferredSize = new Size();
			if (ViewType == ViewTypes.Caption)
            {
				preferredSize.Width = imgSize.Width + captionSize.Width + 2;
				preferredSize.Height = Math.Max(imgSize.Height, captionSize.Height);
            }
            else if (ViewType == ViewTypes.Value)
            {
				preferredSize.Width = imgSize.Width + valueSize.Width + 2;
				preferredSize.Height = Math.Max(imgSize.Height, valueSize.Height);
            }
            else if (AdvBoxLayout)
            {
				// Advanced layout: the caption sits beside the icon and the value sits in a row
				// below, indented by a quarter of the icon width.
				preferredSize.Width = Math.Max(imgSize.Width + captionSize.Width, valueSize.Width + imgSize.Width/4) + 2;
				preferredSize.Height = Math.Max(imgSize.Height, captionSize.Height) + valueSize.Height + 0;
						
            }
            else
            {
				// Default combined layout: caption and value are stacked to the right of the icon,
				// so the height is two text lines or the icon height, whichever is larger.
				preferredSize.Width = imgSize.Width + Math.Max(captionSize.Width, valueSize.Width) + 2;
				preferredSize.Height = Math.Max(imgSize.Height, 2 * Math.Max(captionSize.Height, valueSize.Height));
            }
			// The wider of the two pens is used so that a box keeps the same size whether or not
			// it is active.
			var borderwidth = (int)Math.Ceiling(Math.Max(this.ActiveBorderPen.Info.Width, this.BorderPen.Info.Width));
			preferredSize.Width += 2 * borderwidth;
			preferredSize.Height += 2 * borderwidth;			
            return preferredSize;
        }
		#endregion
		#region Paint Panel
                /// <summary>
        /// pri každom plotovaní naplní boxy viditeľnými grafmi
        /// </summary>
        internal void FillBoxes()
        {
            // The array is resized to the number of visible graphs. Array.Resize keeps the
            // existing entries, so a reused box keeps its old Bounds until the next layout. With
            // no visible graphs the array becomes empty.
            var visibleItems = _owner.Graphs.VisibleItems;
            var activeItem = _owner.Graphs.ActiveItem;
            if (_boxes.Length != visibleItems.Count)
                Array.Resize(ref _boxes, visibleItems.Count);

            if (visibleItems.Count == 0)
                return;
            // The lock is shared with SightPointDataChanged, so the sight-point list cannot be
            // replaced while the loop reads it.
            lock (this)
            {
                for (int i = 0; i < visibleItems.Count; i++)
                {
                    var caption = visibleItems[i].Graph.Name;
                    // The units are added in brackets, for example "Temp" with units "C" becomes
                    // "Temp [C]".
                    if (!String.IsNullOrEmpty(visibleItems[i].Graph.Units))
                        caption += " [" + visibleItems[i].Graph.Units + "]";
                    string value = null;
                    // A value is shown only in a view with values, and only when the sight-point
                    // entry at the same index belongs to this same graph and passes Check.Valid.
                    // Otherwise the value is null.
                    if ((ViewType & ViewTypes.Value) != 0 &&
                        _sightPointData != null &&
                        _sightPointData.Count > i &&
                        _sightPointData[i].Graph == visibleItems[i].Graph &&
                        Libraries.Check.Valid(_sightPointData[i].Value))
                        value = visibleItems[i].Axis.FormatValue(_sightPointData[i].Value, visibleItems[i].Axis.ValueFormater);
                    _boxes[i].Active = visibleItems[i] == activeItem;
                    _boxes[i].Caption = caption;
                    _boxes[i].Graph = visibleItems[i];
                    _boxes[i].Value = value;
                }
            }
        }

        /// <summary>
        /// Box is a struct, so layout writes Bounds straight into the array element, while Draw
        /// works on a copy.
        /// </summary>
        internal struct Box
        {
            public GraphWrapper Graph;
            public String Caption;
            public String Value;
            public Boolean Active;
            public Rectangle Bounds;
            /// <summary>
            /// vráti rozmery častí boxu
            /// </summary>
            /// <param name="viewType">zvolený ViewType</param>
			/// <param name="borderWidth">zvolená šírka borderu grafu</param>
            /// <returns>
			/// 0: Image
			/// 1: Caption
			/// 2: Value
			/// </returns>
			public Rectangle[] GetPartsOfBox(ViewTypes viewType, int borderWidth)
            {
                var rect = new Rectangle[3];
				var tmpBounds = new Rectangle(0, 0, Bounds.Width, Bounds.Height);
				tmpBounds.Inflate(-borderWidth, -borderWidth);
				var imsize = this.Graph.ImageSize;
				rect[(int)Parts.Image].Location = tmpBounds.Location;
				rect[(int)Parts.Image].Width = Math.Min(tmpBounds.Width, imsize.Width);
				rect[(int)Parts.Image].Height = Math.Min(tmpBounds.Height, imsize.Height);
                // The text area always starts after the full icon width, even when the icon part
                // itself was cut to fit.
                tmpBounds.X += imsize.Width;
				tmpBounds.Width -= imsize.Width;
                if (viewType == ViewTypes.Caption)
                {
                    rect[(int)Parts.Caption] = tmpBounds;
                }
                else if (viewType == ViewTypes.Value)
                {
                    rect[(int)Parts.Value] = tmpBounds;
                }
                else
                {
                    tmpBounds.Height /= 2;
                    rect[(int)Parts.Caption] = tmpBounds;
                    rect[(int)Parts.Value] = tmpBounds;
                    rect[(int)Parts.Value].Y += tmpBounds.Height;
                }
                return rect;
            }
            /// <summary>
            /// vráti rozmery častí boxu v novej verzii
            /// </summary>
            /// <param name="viewType">zvolený ViewType</param>
			/// <param name="borderWidth">hrúbka borderu grafu</param>
            /// <returns>
			/// 0: Image
			/// 1: Caption
			/// 2: Value
			/// </returns>
			public Rectangle[] GetPartsOfBoxV2(ViewTypes viewType, int borderWidth)
            {
                var rect = new Rectangle[3];
				var tmpBounds = new Rectangle(0, 0, Bounds.Width, Bounds.Height);
				tmpBounds.Inflate(-borderWidth, -borderWidth);
				var imsize = this.Graph.ImageSize;
				rect[(int)Parts.Image].Location = tmpBounds.Location;
				rect[(int)Parts.Image].Width = Math.Min(tmpBounds.Width, imsize.Width);
				rect[(int)Parts.Image].Height = tmpBounds.Height;
                if (viewType == ViewTypes.Caption)
                {
                    tmpBounds.X += imsize.Width;
                    tmpBounds.Width -= imsize.Width;
                    rect[(int)Parts.Caption] = tmpBounds;
                }
                else if (viewType == ViewTypes.Value)
                {
                    tmpBounds.X += imsize.Width;
                    tmpBounds.Width -= imsize.Width;
                    rect[(int)Parts.Value] = tmpBounds;
                }
                else
                {//rect1,rect2: right bottom
                    rect[(int)Parts.Caption] = tmpBounds;
                    rect[(int)Parts.Value] = tmpBounds;
                    // rozmer hornej casti         - image size
                    rect[(int)Parts.Image].Height = Math.Min(tmpBounds.Height, imsize.Height);
                    //rozmer rect1 - right bottom
                    rect[(int)Parts.Caption].Width -= imsize.Width;
                    rect[(int)Parts.Caption].X += imsize.Width;
                    rect[(int)Parts.Caption].Height = rect[0].Height;
                    // rozmer rect2 - left bottom
                    int xval = rect[(int)Parts.Image].Width / 4;
                    rect[(int)Parts.Value].Height -= rect[(int)Parts.Image].Height;
                    rect[(int)Parts.Value].Y += rect[(int)Parts.Image].Height;
                    rect[(int)Parts.Value].Width -= xval;
                    rect[(int)Parts.Value].X += xval;
                }
                return rect;
            }

            public enum Parts
            {
                Image = 0,
                Caption = 1,
                Value = 2
            }
        }
        /// <summary>
        /// The array starts empty, so the mouse handlers and DrawPanel can run before the first
        /// fill. The sight-point list stays null until the owner raises its event.
        /// </summary>
        private Box[] _boxes = new Box[0];
        private List<GraphComponent.Graph.SightPoint.SightPointInfo> _sightPointData = null;

        private void SightPointDataChanged(object sender, GraphComponent.Graph.SightPoint.SightPointEventArgs e)
        {
            // Stores the owner's list by reference under the lock. The values are turned into text
            // at the next FillBoxes.
            if (sender != _owner)
                return;
            lock (this)
            {
                var index = e.Position;
                this._sightPointData = e.Data;
            }
        }
		/// <summary>
		/// kreslí jeden box
		/// </summary>
		/// <param name="g">DrawBuffer, do ktorého sa kreslí</param>
        private void Draw(Libraries.Drawing.DrawBuffer g, Box box)
        {
            // Boxes smaller than 2 px are skipped. Otherwise everything is drawn in box-local
            // coordinates, clipped to the box.
            if (box.Bounds.Width < 2 || box.Bounds.Height < 2)
                return;

			using (new Libraries.Drawing.DrawBuffer.Container(g))
			{
				var bounds = new Rectangle(0, 0, box.Bounds.Width, box.Bounds.Height);

				if (box.Bounds.Left != 0 || box.Bounds.Top != 0)
					g.TranslateTransform(box.Bounds.Left, box.Bounds.Top);
				g.SetClip(bounds, CombineMode.Intersect);

				{
					//vnutorne kreslenie boxu
					var borderWidth = (int)Math.Ceiling(Math.Max(this.ActiveBorderPen.Info.Width, this.BorderPen.Info.Width));
					// The part layout uses the larger pen width, the same one used for sizing, so
					// the text position does not move when the box becomes active.
					var parts = AdvBoxLayout ? box.GetPartsOfBoxV2(_viewType, borderWidth) : box.GetPartsOfBox(_viewType, borderWidth);
					// kreslenie captionu
					Rectangle rect = parts[(int)Box.Parts.Caption];
					if (rect.Width > 0 && rect.Height > 0)
					{
                        var text = box.Caption;
						g.DrawString(text, CaptionFont.Info, TextBrush.Info, rect, _captionFormat);
					}

					// kreslenie value
					rect = parts[(int)Box.Parts.Value];
					if (rect.Width > 0 && rect.Height > 0)
					{
						var text = box.Value;
						g.DrawString(text, ValueFont.Info, TextBrush.Info, rect, _valueFormat);
					}

					// kreslenie ikonky
					rect = parts[(int)Box.Parts.Image];
					if (rect.Width > 0 && rect.Height > 0)
						box.Graph.DrawImage(g, rect);
				}
            
				// kreslenie okrajov
				int rBorderWidth = (int)Math.Ceiling(box.Active
					? ActiveBorderPen.Info.Width
					: BorderPen.Info.Width);

				var borderPoints = GetBorderPoints(bounds, rBorderWidth);

				var pen = box.Active
					? ActiveBorderPen
					: BorderPen;
				g.DrawLines(pen.Info, borderPoints);
			}
        }
		/// <summary>
		/// Returns 14 points tracing a rectangle with each corner cut by one pixel. The last two
		/// points repeat the first two, which closes the outline. Example: width 10 and height 5
		/// start at (9,0),(9,1),(10,1),(10,4).
		/// </summary>
		private static Point[] GetBorderPoints(int nLeftEdge, int nTopEdge, int nWidth, int nHeight)
		{
			int x = nWidth,
				y = nHeight;
			var rt = new Point[] {
				new Point(x - 1, 0),
				new Point(x - 1, 1),
				new Point(x, 1),
				new Point(x, y - 1),
				new Point(x - 1, y - 1),
				new Point(x - 1, y),
				new Point(1, y),
				new Point(1, y - 1),
				new Point(0, y - 1),
				new Point(0, 1),
				new Point(1, 1),
				new Point(1, 0),
				new Point(x - 1, 0),
				new Point(x - 1, 1)
			};
			for (int i = 0; i < rt.Length; i++)
				rt[i].Offset(nLeftEdge, nTopEdge);
			return rt;
		}
		/// <summary>
		/// A border of width 0 gives no points. Otherwise the outline is moved in by half the pen
		/// width so the wide line stays inside the box. Odd widths remove one more pixel. Example
		/// for an 80x40 box: width 2 traces 78x38, width 3 traces 77x37.
		/// </summary>
		private static Point[] GetBorderPoints(Rectangle rect, int borderSize)
		{
			if (borderSize == 0)
				return new Point[0];
			int border_half_size = borderSize / 2;
			if (borderSize % 2 == 0)
				return GetBorderPoints(
					rect.Left + border_half_size,
					rect.Left + border_half_size,
					rect.Width - 2 * border_half_size,
					rect.Height - 2 * border_half_size);
			return GetBorderPoints(
				rect.Left + border_half_size,
				rect.Left + border_half_size,
				rect.Width - 2 * border_half_size - 1,
				rect.Height - 2 * border_half_size - 1);
		}
		#endregion

        /// <summary>
        /// Changing visibility marks the header modified and raises VisibleChanged, but only when
        /// the value actually changes.
        /// </summary>
        public event EventHandler VisibleChanged;
		private bool _visible = true;
		/// <summary>
		/// hodnota, ktora hovori ci je Header viditelny
		/// </summary>
        public bool Visible
        {
            get
            {
                return _visible;
            }
			set
			{
				if(_visible == value)
					return;
				_visible = value;
				_modified = true;
				if (VisibleChanged != null)
					VisibleChanged(this, EventArgs.Empty);
			}
        }

		/// <summary>
		/// A hidden header has height 0. A visible one is the tallest preferred box, never lower
		/// than MinHeight. Example: boxes of 18 and 34 give 34, and no boxes give 20.
		/// </summary>
		public int GetHeight(Libraries.Drawing.DrawBuffer g)
		{
			if (!_visible)
				return 0;
			FillBoxes();
			int height = MinHeight;
			for (int i = 0; i < _boxes.Length; i++)
				height = Math.Max(height, GetBoxPreferredSize(g, _boxes[i]).Height);
			return height;
		}

		/// <summary>
		/// Set when the header is created, cloned, or its visibility changes.
		/// </summary>
		private bool _modified = true;
		public bool Modified { get { return _modified; } }

		#region Style
		#region Color/Font
		/// <summary>
		/// Changes a copy of the brush info. A local brush gets the new info in place. A
		/// theme-bound brush is replaced by a new local brush with the same name and a null ID, so
		/// later theme updates leave this colour alone. The other three colour setters follow the
		/// same rule.
		/// </summary>
		public Color BackColor
		{
			get { return this.BackBrush.Info.Color; }
			set
			{
				var info = this.BackBrush.Info.Clone();
				info.Color = value;
				if (this.BackBrush.ID == null)
					this.BackBrush.Info = info;
				else
					this.BackBrush = new Libraries.Themes.ThemeBrush(null, this.BackBrush.Name, info);
			}
		}
		public Color TextColor
		{
			get { return this.TextBrush.Info.Color; }
			set
			{
				var info = this.TextBrush.Info.Clone();
				info.Color = value;
				if (this.TextBrush.ID == null)
					this.TextBrush.Info = info;
				else
					this.TextBrush = new Libraries.Themes.ThemeBrush(null, this.TextBrush.Name, info);
			}
		}
		public Color BorderColor
		{
			get { return this.BorderPen.Info.Color; }
			set
			{
				var info = this.BorderPen.Info.Clone();
				info.Color = value;
				if (this.BorderPen.ID == null)
					this.BorderPen.Info = info;
				else
					this.BorderPen = new Libraries.Themes.ThemePen(null, this.BorderPen.Name, info);
			}
		}

		public Color ActiveBorderColor
		{
			get { return this.ActiveBorderPen.Info.Color; }
			set
			{
				var info = this.ActiveBorderPen.Info.Clone();
				info.Color = value;
				if (this.ActiveBorderPen.ID == null)
					this.ActiveBorderPen.Info = info;
				else
					this.ActiveBorderPen = new Libraries.Themes.ThemePen(null, this.ActiveBorderPen.Name, info);
			}
		}
		#endregion
		/// <summary>
		/// Handles each element the same way: a null element gets the header default from the
		/// theme, a theme-bound one is looked up again by its own ID, and a local one is left
		/// unchanged.
		/// </summary>
		public void UpdateStyleFromTheme(Libraries.Themes.Theme theme)
		{
			if (this.BackBrush == null)
				this.BackBrush = theme.FindElementByID<Libraries.Themes.ThemeBrush>(GraphControlTheme.HeaderBackBrushID);
			else if (this.BackBrush.ID != null)
				this.BackBrush = theme.FindElementByID<Libraries.Themes.ThemeBrush>(this.BackBrush.ID);

			if (this.TextBrush == null)
				this.TextBrush = theme.FindElementByID<Libraries.Themes.ThemeBrush>(GraphControlTheme.HeaderTextBrushID);
			else if (this.TextBrush.ID != null)
				this.TextBrush = theme.FindElementByID<Libraries.Themes.ThemeBrush>(this.TextBrush.ID);

			if (this.BorderPen == null)
				this.BorderPen = theme.FindElementByID<Libraries.Themes.ThemePen>(GraphControlTheme.HeaderBorderPenID);
			else if (this.BorderPen.ID != null)
				this.BorderPen = theme.FindElementByID<Libraries.Themes.ThemePen>(this.BorderPen.ID);

			if (this.ActiveBorderPen == null)
				this.ActiveBorderPen = theme.FindElementByID<Libraries.Themes.ThemePen>(GraphControlTheme.HeaderActiveBorderPenID);
			else if (this.ActiveBorderPen.ID != null)
				this.ActiveBorderPen = theme.FindElementByID<Libraries.Themes.ThemePen>(this.ActiveBorderPen.ID);

			if (this.CaptionFont == null)
				this.CaptionFont = theme.FindElementByID<Libraries.Themes.ThemeFont>(GraphControlTheme.HeaderCaptionFontID);
			else if (this.CaptionFont.ID != null)
				this.CaptionFont = theme.FindElementByID<Libraries.Themes.ThemeFont>(this.CaptionFont.ID);

			if (this.ValueFont == null)
				this.ValueFont = theme.FindElementByID<Libraries.Themes.ThemeFont>(GraphControlTheme.HeaderValueFontID);
			else if (this.ValueFont.ID != null)
				this.ValueFont = theme.FindElementByID<Libraries.Themes.ThemeFont>(this.ValueFont.ID);
			
    }
        /// <summary>
        /// Theme-bound elements are shared by reference. Local ones are cloned, so a colour setter
        /// that edits Info in place on one header does not change the other.
        /// </summary>
        protected void _CopyThemeElementsReferences(HeaderTool template)
        {
            this.BackBrush = template.BackBrush.ID != null ? template.BackBrush : (Libraries.Themes.ThemeBrush)template.BackBrush.Clone();
			this.TextBrush = template.TextBrush.ID != null ? template.TextBrush : (Libraries.Themes.ThemeBrush)template.TextBrush.Clone();
			this.BorderPen = template.BorderPen.ID != null ? template.BorderPen : (Libraries.Themes.ThemePen)template.BorderPen.Clone();
			this.ActiveBorderPen = template.ActiveBorderPen.ID != null ? template.ActiveBorderPen : (Libraries.Themes.ThemePen)template.ActiveBorderPen.Clone();
			this.CaptionFont = template.CaptionFont.ID != null ? template.CaptionFont : (Libraries.Themes.ThemeFont)template.CaptionFont.Clone();
			this.ValueFont = template.ValueFont.ID != null ? template.ValueFont : (Libraries.Themes.ThemeFont)template.ValueFont.Clone();
		}

		#endregion
		#endregion
		#region Serialization
		#region ISerializer implementation
		/// <summary>
		/// The version is written first. DeserializeProperties reads the fields for version 1 and
		/// later, then throws FileLoadException if the stream is newer than this code.
		/// </summary>
		private const Int32 Version = 1;
		public Int32 GetVersion()
		{
			return Version;
		}
		public Int32 GetTypeId()
		{
			return TypeID;
		}
        private static readonly Int32 TypeID = "GraphComponent.Graph.Headers.HeaderTool".GetHashCode();
        public Int32 GetSize()
        {
            // These terms must match the fields that SerializeProperties writes, in the same
            // order.
            return Libraries.Serialization.Serializer.GetSize(Version)
                + Libraries.Serialization.Serializer.GetSize(this._visible)
                + Libraries.Serialization.Serializer.GetSize(this.BackBrush)
                + Libraries.Serialization.Serializer.GetSize(this.TextBrush)
                + Libraries.Serialization.Serializer.GetSize(this.BorderPen)
                + Libraries.Serialization.Serializer.GetSize(this.ActiveBorderPen)
                + Libraries.Serialization.Serializer.GetSize(this.CaptionFont)
                + Libraries.Serialization.Serializer.GetSize(this.ValueFont);
        }
		public void Serialize(BinaryWriter binWriter)
		{
			Libraries.Serialization.Serializer.Serialize(this, binWriter);
		}
		public virtual void SerializeProperties(Libraries.Serialization.Serializer s)
		{
			// The serializer must have been created for this very object. Any other serializer
			// causes an ArgumentException.
			if (s.ParentObject != this)
				throw new ArgumentException("Serializer must be created from this object!", "s");
			s.Write(Version);
			s.Write(this._visible);
			s.Write(this.BackBrush);
			s.Write(this.TextBrush);
			s.Write(this.BorderPen);
			s.Write(this.ActiveBorderPen);
			s.Write(this.CaptionFont);
			s.Write(this.ValueFont);
		}

		/// <summary>
		/// Only visibility and the six theme elements are restored. ViewType and AdvBoxLayout are
		/// not part of the stream.
		/// </summary>
		public void DeserializeProperties(Libraries.Serialization.Deserializer s)
		{
			var version = s.ReadInt32();
			if (version >= 1)
			{
				this._visible = s.ReadBoolean();
				this.BackBrush = s.Read<Libraries.Themes.ThemeBrush>();
				this.TextBrush = s.Read<Libraries.Themes.ThemeBrush>();
				this.BorderPen = s.Read<Libraries.Themes.ThemePen>();
				this.ActiveBorderPen = s.Read<Libraries.Themes.ThemePen>();
				this.CaptionFont = s.Read<Libraries.Themes.ThemeFont>();
				this.ValueFont = s.Read<Libraries.Themes.ThemeFont>();
			}
			if (version > Version)
				throw new FileLoadException();
		}
		#endregion
		/// <summary>
		/// Leaves the owner null, all theme elements unset and no event subscription.
		/// </summary>
		protected HeaderTool()
		{
		}
		#endregion
	}
}
