using Libraries;
using Libraries.Drawing;
using Libraries.Globalization;
using Libraries.MenuBuilderLib;
using Libraries.Serialization;
using Libraries.Signals;
using Libraries.Themes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using doc = GraphComponent.Properties;

namespace GraphComponent {
  /// <summary>
  /// Tool for measuring distances along the graph plot's X axis.
  /// </summary>
  public class AxisMeasureTool : ISerializer
  {

    // -----------------------------------------------------------------------
    // Subclasses
    // -----------------------------------------------------------------------

    /// <summary>
    /// View information about the cursor.
    /// </summary>
    /// <remarks>
    /// Coordinates are measured from the left of the panel.
    /// </remarks>
    public struct ViewInfo {

      /// <summary>
      /// Index of the element in the measure tool's <see cref="AxisMeasureTool.Cursors"/> collecion.
      /// </summary>
      public int Index;

      /// <summary>
      /// Cursor's start X coordinate.
      /// </summary>
      public int From;

      /// <summary>
      /// Cursor's end X coordinate.
      /// </summary>
      public int Till;

      /// <summary>
      /// Measurement value.
      /// </summary>
      public string Text;

      /// <summary>
      /// Initializes the structure fields.
      /// </summary>
      /// <param name="index">Index of the element in the measure tool's <see cref="AxisMeasureTool.Cursors"/> collecion.</param>
      /// <param name="from">Cursor's start X coordinate.</param>
      /// <param name="till">Cursor's end X coordinate.</param>
      /// <param name="text">Measurement value.</param>
      public ViewInfo(int index, int from, int till, string text) {
        Index = index;
        From = from;
        Till = till;
        Text = text;
      }

      /// <summary>
      /// Initializes the structure fields for a zero-length cursor.
      /// </summary>
      /// <param name="pos">X coordinate of both <see cref="From"/> and <see cref="Till"/> fields of the initialized structure.</param>
      public ViewInfo(int pos)
          : this(1, pos, pos, "") { }

      /// <summary>
      /// Converts the value of the object into a string, makes it useful for debugging purposes.
      /// </summary>
      /// <returns>Return comma-separated 4-tuple in curcle brackets: index, from position, till position and the text of the info.</returns>
      public override string ToString() {
        return string.Format("{0}: ({1}-{2}) '{3}'", Index, From, Till, Text);
      }

    } // class AxisMeasureTool.ViewInfo

    /// <summary>
    /// A callback type for verifying suggested position of an X measure cursor during the drag operation.
    /// </summary>
    /// <param name="sender">The measure tool.</param>
    /// <param name="suggestedX">Cursor's suggested X coordinate to verify.</param>
    /// <returns>The coordinate exactly to be applied to thea cursor.</returns>
    public delegate double CursorPositionVerify(AxisMeasureTool sender, double suggestedX);

    /// <summary>
    /// A callback type for measure tool cursor events.
    /// </summary>
    /// <param name="sender">The measure tool.</param>
    /// <param name="axisViewChanged">the flag specifying whether the X axis view has been affected as a part of cursor change.</param>
    public delegate void OnCursorsUpdated(AxisMeasureTool sender, bool axisViewChanged);


    // -----------------------------------------------------------------------
    // Static variables
    // -----------------------------------------------------------------------

    private static readonly StringFormat _format = new StringFormat();
    /// <summary>
    /// The type ID is derived from this fixed type name string, not from the runtime type, so it
    /// stays the same when the class is renamed.
    /// </summary>
    private static readonly int TypeID = "GraphComponent.Axes.MeasTools.AxisMeasureTool".GetHashCode();


    // -----------------------------------------------------------------------
    // Variables
    // -----------------------------------------------------------------------

    public  object            Tag;
    private readonly Axis     _axis;
    private readonly int      _Index;

    private Color        _buttonTextColor = Color.Black;
    private string       _buttonText;
    private string       _buttonToolTipOverride;

    private bool                  _disposed;
    DoubleBufferPanel             _panel;
    ToolTip                       _toolTip;
    private string                _toolTipText;
    private Point                 _lastMouseLocation = new Point( -1, -1);

    protected ContextMenuStrip _menu;
    protected ToolStripMenuItem _subMenuGoto;
    protected ToolStripMenuItem _subMenuRemove;
    protected ToolStripMenuItem _menuItemRemoveAll;
    protected ToolStripSeparator _menuSeparator;
    protected ToolStripMenuItem _menuItemEdit;

    private ToolStripButton _button;

    private double _xMeasToolCursor = double.NaN;
    private double _xMeasToolValue  = double.NaN;

    protected bool _drag;
    protected double _dragFrom  = double.NaN;
    protected double _dragCurr  = double.NaN;
    public CursorPositionVerify OnCursorPositionVerify;

    private bool              _enabled;
    protected int             _maxCursorsCount = int.MaxValue;
    protected List<double>    _cursors = new List<double>(2);

    private bool              _allowCursorsForm = true;
    private bool              _collapsed = true;

    private int                   _axisLength;
    private List<ViewInfo>        _viewData = new List<ViewInfo>();
    private bool                  _modified = true;
    private double                _axisMin   = double.NegativeInfinity;
    private double                _axisMax   = double.PositiveInfinity;

    public  ThemePen              ForePen;
    private PenDescrModif         _forePenDashed;
    private readonly BrushDescrModif ForePenToBrush  = BrushDescrModif.CreateBrushFromPenModif();
    public  ThemeBrush            BackBrush;
    public  ThemeFont             TextFont;
    public  ThemeFont             CursorFont;

    private const int Version = 1;


    // -----------------------------------------------------------------------
    // Constructors and props
    // -----------------------------------------------------------------------

    internal AxisMeasureTool(Axis axis, Theme theme, string buttonText = null) {
      _InitializeLocalizations();
      if( axis == null)
        throw new ArgumentNullException( "axis");
      _axis       = axis;
      // The one-based position among the axis's tools at creation time. It feeds the panel and
      // button names, the fallback button letter and the dash phase of the cursor lines.
      _Index      = _axis.MeasTools.Count + 1;
      _buttonText = buttonText;
      UpdateStyleFromTheme( theme);
    }

    private AxisMeasureTool( AxisMeasureTool template, Axis axis) {
      if( axis == null)
        throw new ArgumentNullException( "axis");
      _axis             = axis;
      // Uses the target axis's count, not the template's index, so a copy gets the next free
      // position on its own axis.
      _Index            = _axis.MeasTools.Count + 1;
      _enabled          = template._enabled;
      _buttonText       = template._buttonText;
      _collapsed        = template._collapsed;
      _maxCursorsCount  = template._maxCursorsCount;
      _cursors          = new List<double>(template._cursors);
      _CopyThemeElementsReferences(template);
      _modified         = true;
    }

    /// <summary>
    /// Gets the axis the measure tool belongs to.
    /// </summary>
    public Axis Axis {
      get { return _axis; }
    }

    /// <summary>
    /// Gets or sets button text for <see cref="Libraries.MenuBuilderLib.MenuBuilder.MenuItemInfo">MenuBuilder menu</see> and toolbar button of the measure tool.
    /// </summary>
    /// <remarks>
    /// The property is not translated (localized) by itself. Specify the localized string value explicitly for multi-language off-line GUIs.
    /// It the value is null, an uppercase letter is returned looking at <see cref="Index"/>. As of 2015-05, digits are not used.
    /// </remarks>
    /// <seealso cref="_UpdateButtonText"/>
    /// <seealso cref="_CreateButton"/>
    public string ButtonText {
      get {
        if (string.IsNullOrEmpty(_buttonText))
          return ((char) (65 + (byte) (_Index - 1))).ToString(CultureInfo.InvariantCulture);
        else
          return _buttonText;
      }
      set {
        if( value == _buttonText)
          return;
        _buttonText = value;

        if( _button != null)
          _UpdateButtonText(_button);
      }
    }

    /// <summary>
    /// Gets or sets button text for <see cref="Libraries.MenuBuilderLib.MenuBuilder.MenuItemInfo">MenuBuilder menu</see> and toolbar button of the measure tool.
    /// </summary>
    /// <remarks>
    /// The property is not translated (localized) by itself. Specify the localized string value explicitly for multi-language off-line GUIs.
    /// </remarks>
    /// <seealso cref="_UpdateButtonText"/>
    /// <seealso cref="_CreateButton"/>
    public string ButtonToolTipOverride {
      get { return _buttonToolTipOverride; }
      set {
        if (value == _buttonToolTipOverride)
          return;
        _buttonToolTipOverride = value;

        if (_button != null)
          _UpdateButtonText(_button);
      }
    }

    /// <summary>
    /// Gets or sets color of <see cref="ButtonText"/> of the tool in the toolbar.
    /// </summary>
    /// <remarks>
    /// Intended for special events during which the user should pay attention to calipers.
    /// </remarks>
    /// <seealso cref="_UpdateButtonText"/>
    /// <seealso cref="_CreateButton"/>
    public Color ButtonTextColor {
      get { return _buttonTextColor; }
      set {
        if (value == _buttonTextColor)
          return;
        _buttonTextColor = value;

        if (_button != null)
          _UpdateButtonText(_button);
      }
    }

    /// <summary>
    /// Creates a copy of the measure tool.
    /// </summary>
    /// <param name="axis">The X axis of the copy.</param>
    /// <returns>The copy of the tool.</returns>
    /// <remarks>
    /// Useful for "Apply to..." feature.
    /// </remarks>
    internal virtual object Clone(Axis axis) { return new AxisMeasureTool(this, axis); }

    /// <summary>
    /// Releases the tool resources.
    /// </summary>
    internal virtual void Dispose() {
      if( _disposed)
        return;
      // Collapsing before setting the disposed flag still raises CollapsedChanged, so the owner
      // can remove the panel while the tool is live.
      Collapsed = true;

      _disposed = true;

      if (_menu != null)
        MenuBuilder.DestroyMenu(_menu, true);
      if (_panel != null)
        _panel.Dispose();
      _panel = null;

      if (_toolTip != null)
        _toolTip.Dispose();
      _toolTip = null;

      if (_button != null)
      {
        // The button is detached from its toolbar before disposal so the toolbar does not keep a
        // disposed item.
        if (_button.Owner != null)
          _button.Owner.Items.Remove(_button);
        _button.Dispose();
      }
      _button = null;
    }

    /// <summary>
    /// Gets flag specifying whether the <see cref="Dispose">Dispose</see> method has been called to release the tool resources.
    /// </summary>
    public bool Disposed {
      get { return _disposed; }
    }

    /// <summary>
    /// Gets panel for drawing the tool in a <see cref="TableLayoutPanel"/>.
    /// </summary>
    internal DoubleBufferPanel Panel {
      get {
        // The panel, its tooltip and the context menu are created together on first access.
        if (_panel == null)
          _panel = _CreatePanel();
        return _panel;
      }
    }

    /// <summary>
    /// Creates a new control to embed in a <see cref="TableLayoutPanel"/>.
    /// </summary>
    /// <returns>New generated panel.</returns>
    private DoubleBufferPanel _CreatePanel() {
      DoubleBufferPanel panel = new DoubleBufferPanel();
      panel.Tag       = this;
      panel.Dock      = DockStyle.Fill;
      panel.Margin    = Padding.Empty;
      panel.Name      = "xMeasToolPanel" + _Index.ToString(CultureInfo.InvariantCulture);
      panel.MouseLeave += _panel_MouseLeave;
      panel.MouseDown += _panel_MouseDown;
      panel.MouseMove += _panel_MouseMove;
      panel.MouseUp   += _panel_MouseUp;

      _toolTip = new ToolTip();
      _toolTip.Active        = true;
      _toolTip.AutoPopDelay  = 10000;
      _toolTip.InitialDelay  = 100;
      _toolTip.ReshowDelay   = 100;
      _toolTip.SetToolTip(panel, null);

      _InitMenu();
      return panel;
    }

    private void _panel_MouseLeave(object sender, EventArgs e) {
      if( sender != _panel)
        return;
      _toolTip.Active = false;
      _lastMouseLocation = new Point( -1, -1);
      if( _drag)
        CancelDrag();
    }

    private void _panel_MouseMove(object sender, MouseEventArgs e) {
      if( sender != _panel)
        return;
      // Returns early when the mouse has not moved, so the tooltip is not reset and the
      // nearest-cursor search is not repeated for the same point.
      if( _lastMouseLocation == e.Location)
        return;
      _lastMouseLocation = e.Location;
      _toolTipText = null;

      Cursor resultCursor = System.Windows.Forms.Cursors.Default;
      _xMeasToolValue  = double.NaN;
      _xMeasToolCursor = double.NaN;
      // The pointer value is clamped to the visible range, so positions over the panel's margins
      // map to the axis ends.
      double value     = Math.Min( Math.Max( _axis.ScreenToValue( e.X), _axis.MinValue), _axis.MaxValue);

      double coord;        // General use, see usage
      double coord2 = 0, coord3 = 0;

      // A disabled tool ignores edits but still shows tooltips. The priority is a cursor within 2
      // pixels, then the measured gap under the pointer, then a scale tick within 2 pixels.
      if( !_enabled) {
        // Show cursor saved info only
        bool showMeasure = false;

        if( !FindCursorAt( value, 2, out coord)) {
          if( !GetMeasureAt( value, out coord2, out coord3))
            _axis.FindScaleTickValueAt( value, 2, out coord);
          else
            showMeasure = true;
        }

        if( showMeasure)
          _toolTipText = _axis.Name + "=" + _axis.FormatValueDelta(coord3, coord2);
        else
        if( !double.IsNaN( coord))
          _toolTipText = _axis.Name + "=" + _axis.FormatValueByView(coord);

        resultCursor = System.Windows.Forms.Cursors.Default;

      } else
      if( !_collapsed) {
        // check drag
        if( _drag) {
          // MoveDragTo may snap or verify the value through the ref parameter, so the tooltip
          // shows where the cursor actually went.
          MoveDragTo( ref value);
          _toolTipText = _axis.Name + "=" + _axis.FormatValue(value, null);
          resultCursor = System.Windows.Forms.Cursors.VSplit;
        } else
        // find cursor at
        if( FindCursorAt( value, 2, out coord)) {
          // Remembering the hovered cursor lets MouseDown start a drag and a right-click remove it
          // without searching again.
          _xMeasToolCursor = coord;
          _toolTipText     = _axis.Name + "=" + _axis.FormatValue(coord, null);
          resultCursor     = System.Windows.Forms.Cursors.VSplit;
        } else
        // show measures
        if( GetMeasureAt( value, out coord2, out coord3)) {
          _toolTipText = "< " + _axis.FormatValueDelta(coord3, coord2) + " >\n";
          // Inside a measured gap the tick snap tolerance is 1 pixel rather than 2, which gives
          // finer placement between existing cursors.
          if( _axis.FindScaleTickValueAt(value, 1, out coord))
            value = coord;
          _xMeasToolValue = value;
          _toolTipText    = _toolTipText + _axis.Name + "=" + _axis.FormatValueByView(value);
          resultCursor    = System.Windows.Forms.Cursors.Default;

        } else {
          if( _axis.FindScaleTickValueAt( value, 2, out coord)) {
            value = coord;
            _toolTipText = _axis.Name + "=" + _axis.FormatValueByView(value);
          } else
            _toolTipText = _axis.Name + "=" + _axis.FormatValue(value, null);
          // A non-NaN value here tells MouseDown that a click should create a new cursor at this
          // snapped point.
          _xMeasToolValue = value;
          resultCursor    = System.Windows.Forms.Cursors.Default;
        }
      }

      if( _panel.Cursor != resultCursor)
        _panel.Cursor = resultCursor;

      _toolTip.SetToolTip( _panel, _toolTipText);
      _toolTip.Active = !string.IsNullOrEmpty(_toolTipText);
    }

    private void _panel_MouseDown(object sender, MouseEventArgs e) {
      if( !_enabled || e.Button != MouseButtons.Left)
        return;
      if( sender != _panel)
        return;

      // The fields read here were set by the preceding MouseMove. Both are NaN while the tool is
      // collapsed, so clicks do nothing.
      if( !double.IsNaN( _xMeasToolCursor)) {
        BeginDrag( _xMeasToolCursor);
        return;
      }
      if( !double.IsNaN( _xMeasToolValue)) {
        // With a limit of one cursor, clicking empty space moves the existing cursor to the click
        // point instead of adding a second one.
        if( _maxCursorsCount == 1 && _cursors.Count == 1) {
          if( !BeginDrag( _cursors[0]))
            return;
          MoveDragTo( ref _xMeasToolValue);
        }

        // The new cursor is inserted and immediately dragged, so it follows the mouse until the
        // button is released.
        lock( this) {
          if( !_AddCursor( _xMeasToolValue))
            return;
          if( !BeginDrag( _xMeasToolValue))
            return;
          MoveDragTo( ref _xMeasToolValue);
        }

        if( CursorsUpdated != null)
          CursorsUpdated(this, false);
      }
    }

    private void _panel_MouseUp(object sender, MouseEventArgs e) {
      if( sender != _panel)
        return;
      if( !_enabled)
        return;

      if( _drag)
        EndDrag();

      if( e.Button == MouseButtons.Right) {
        // Right-clicking on a cursor deletes it directly. Anywhere else it opens the context menu.
        if( !double.IsNaN(_xMeasToolCursor))
          RemoveCursor( _xMeasToolCursor);
        else
          _ShowMenu( _panel.PointToScreen( e.Location));
      }

      // Resets the remembered location so the forced MouseMove call recomputes the tooltip and
      // mouse cursor after the click changed the cursors.
      _lastMouseLocation.X = -1;
      _panel_MouseMove( sender, e);
    }

    /// <summary>
    /// Draws the tool panel.
    /// </summary>
    /// <param name="g">GDI+ drawing environment.</param>
    /// <param name="r">Output drawing rectangle.</param>
    public void DrawPanel(DrawBuffer g, Rectangle r) {
      if( _collapsed || r.Width <= 0 || r.Height <= 0)
        return;

      _axis.UpdateScale();
      int              imgWidth  = _axis.Length;
      int              imgHeight = GetHeight(g);
      Rectangle        img = new Rectangle( 0, 0, imgWidth, imgHeight);

      using( new DrawBuffer.Container(g)) {
        if( r.Left != 0 || r.Top != 0)
          g.TranslateTransform( r.Left, r.Top);

        g.SetClip( img, CombineMode.Intersect);

        int imgLeft   = img.Left;
        int imgTop    = img.Top;
        int imgRight  = img.Right - 1;
        int imgBottom = img.Bottom - 1;
        g.FillRectangle(BackBrush.Info, img);
        g.DrawLine(ForePen.Info, imgLeft, imgBottom, imgRight, imgBottom);
        // Below 6 pixels of height the markers, which span 6 rows, would not fit, so only
        // background and baseline are drawn.
        if( imgBottom-imgTop < 6)
          return;

        ViewInfo[] viewInfo = ViewData;
        if( viewInfo.Length == 0)
          return;

        int labelTextHeight = GetLabelTextHeight(g);

        // Example: with a label height of 14 and imgBottom 29, the measure line sits at y=21 and
        // markers hang from y=28. That puts text centred on the line in the lower half of the
        // strip.
        int yLine    = imgBottom - labelTextHeight / 2 - 1;
        int yLine2   = yLine + labelTextHeight / 2;

        int indexTextHeight    = GetCursorIdxHeight(g);
        int yIndex             = yLine - indexTextHeight / 2 + 2;

        _format.Alignment     = StringAlignment.Center;
        _format.LineAlignment = StringAlignment.Center;

        BrushDescr forePenBrush = ForePenToBrush.GetBrush(ForePen.Info);
        for( int i= 0; i < viewInfo.Length; i++) {
          int cLeft  = viewInfo[i].From;
          int cRight = viewInfo[i].Till;      // Inclusive

          if( cLeft > imgRight || cRight < imgLeft)
            continue;

          // The leftmost cursor belongs to no gap's right end, so its number and marker are drawn
          // once from the first entry's From. All other cursors are drawn as some gap's Till.
          if( i == 0) {
            string index = viewInfo[0].Index.ToString(CultureInfo.InvariantCulture);
            // The number is kept at least 5 pixels inside the left edge so it stays readable when
            // the cursor is scrolled out to the left.
            g.DrawString(index, CursorFont.Info, forePenBrush, Math.Max(cLeft + 1, imgLeft + 5), yIndex, _format);

            _DrawCursorMarker( g, cLeft, imgLeft, imgRight, yLine2);
          }
          // The zero-length single-cursor entry has From == Till. This skips drawing a second
          // number and marker on the same spot.
          if( cLeft != cRight) {
            string index = (viewInfo[i].Index + 1).ToString(CultureInfo.InvariantCulture);
            g.DrawString(index, CursorFont.Info, forePenBrush, Math.Min(cRight + 1, imgRight - 3), yIndex, _format);

            _DrawCursorMarker( g, cRight, imgLeft, imgRight, yLine2);
          }

          int     x0 = Math.Max( cLeft , imgLeft);
          int     x1 = Math.Min( cRight, imgRight);

          // Fewer than 2 visible pixels leave no room for a line or text.
          if( x1-x0 < 2)
            continue;

          string  text      = viewInfo[i].Text;
          // The text may use the full gap between the two cursors, excluding their own pixels.
          // GetShortText trims the text to fit and returns the width actually used.
          float   textWidth = cRight - cLeft - 1;

          text = GetShortText( g, TextFont, text, ref textWidth);
          // If even the shortened text is narrower than 7 pixels, a plain line marks the gap
          // instead of unreadable text.
          if( textWidth < 7f) {
            g.DrawLine( ForePen.Info, x0, yLine, x1, yLine);
            continue;
          }

          int     x01 = (int) (textWidth / 2);
          // The label is centred on the gap and then pulled in to stay 6 pixels from the panel
          // edges. It never moves past the gap's own ends. Example: a gap from -100 to 50 with a
          // 40-pixel label centres at -25, then moves to 26.
          int     x2 = (cLeft+cRight) / 2;
          if( x2 < imgLeft + 6 + x01)
            x2 = Math.Min( imgLeft + 6 + x01, cRight - x01);
          else
          if( x2 > imgRight - 6 - x01)
            x2 = Math.Max( cLeft + x01, imgRight - 6 - x01);
          g.DrawString( text, TextFont.Info, forePenBrush, x2, yLine, _format);
        }
      }
    }

    /// <summary>
    /// A cursor left or right of the visible area is drawn as an arrow at that edge pointing
    /// outward. A visible cursor is drawn as a 7-pixel-wide downward triangle with its tip at yB.
    /// </summary>
    private void _DrawCursorMarker( DrawBuffer g, int x, int xL, int xR, int yB) {
      if( x < xL) {
        g.DrawLine( ForePen.Info, xL+4, yB-6, xL+5, yB-6);
        g.DrawLine( ForePen.Info, xL+2, yB-5, xL+5, yB-5);
        g.DrawLine( ForePen.Info, xL,   yB-4, xL+5, yB-4);
        g.DrawLine( ForePen.Info, xL,   yB-3, xL+5, yB-3);
        g.DrawLine( ForePen.Info, xL+2, yB-2, xL+5, yB-2);
        g.DrawLine( ForePen.Info, xL+4, yB-1, xL+5, yB-1);
      } else
      if( x > xR) {
        g.DrawLine( ForePen.Info, xR-5, yB-6, xR-4, yB-6);
        g.DrawLine( ForePen.Info, xR-5, yB-5, xR-2, yB-5);
        g.DrawLine( ForePen.Info, xR-5, yB-4, xR,   yB-4);
        g.DrawLine( ForePen.Info, xR-5, yB-3, xR,   yB-3);
        g.DrawLine( ForePen.Info, xR-5, yB-2, xR-2, yB-2);
        g.DrawLine( ForePen.Info, xR-5, yB-1, xR-4, yB-1);
      } else {
        g.DrawLine( ForePen.Info, x-3, yB-5, x-3,  yB-6);
          g.DrawLine( ForePen.Info, x-2, yB-3, x-2,  yB-6);
        g.DrawLine( ForePen.Info, x-1, yB-1, x-1,  yB-6);
        g.DrawLine( ForePen.Info, x,   yB,   x,    yB-6);
        g.DrawLine( ForePen.Info, x+1, yB-1, x+1,  yB-6);
          g.DrawLine( ForePen.Info, x+2, yB-3, x+2,  yB-6);
        g.DrawLine( ForePen.Info, x+3, yB-5, x+3,  yB-6);
      }
    }

    /// <summary>
    /// Draws the cursors through the complete measure tool control.
    /// </summary>
    /// <param name="g">GDI+ drawing environment.</param>
    /// <param name="r">Output drawing rectangle, the cursors to be drawn to.</param>
    public void DrawCursors(DrawBuffer g, Rectangle r) {
      if( _collapsed || r.Width <= 0 || r.Height <= 0)
        return;

      ViewInfo[] viewInfo = ViewData;
      if( viewInfo.Length == 0)
        return;

      if( r.Left != 0 || r.Top != 0)
        g.TranslateTransform( r.Left, r.Top);

      int imgLeft   = 0;
      int imgRight  = r.Width-1;
      int imgTop    = 0;
      int imgBottom = r.Height-1;

      // The first boundary is drawn from From. Every later one comes from Till, and it is skipped
      // when it equals the previous boundary, so each column is drawn once.
      int cLeft     = viewInfo[0].From;
      if( cLeft >= imgLeft)
        g.DrawLine( ForePenDashed, cLeft, imgTop, cLeft, imgBottom);

      for( int i= 0; i < viewInfo.Length; i++) {
        int cRight = viewInfo[i].Till;      // Inclusive
        // Only the right edge is checked. Boundaries left of the area are not tested, because the
        // caller's clipping is relied on.
        if( cLeft != cRight && cRight <= imgRight)
          g.DrawLine(ForePenDashed, cRight, imgTop, cRight, imgBottom);
        cLeft = cRight;
      }
      // Undoes the translation by hand because no graphics container is used here.
      if( r.Left != 0 || r.Top != 0)
        g.TranslateTransform( -r.Left, -r.Top);
    }

    /// <summary>
    /// Draws background lines through the complete measure tool control.
    /// </summary>
    /// <param name="g">GDI+ drawing environment.</param>
    /// <param name="r">Output drawing rectangle, the cursors to be drawn to.</param>
    /// <param name="color">pen colors for background lines.</param>
    public void DrawCursorsBackground(DrawBuffer g, Rectangle r, PenDescr color) {
      if( _collapsed || r.Width <= 0 || r.Height <= 0)
        return;

      ViewInfo[] viewInfo = ViewData;
      if( viewInfo.Length == 0)
        return;

      if( r.Left != 0 || r.Top != 0)
        g.TranslateTransform( r.Left, r.Top);

      int imgLeft   = 0;
      int imgRight  = r.Width-1;
      int imgTop    = 0;
      int imgBottom = r.Height-1;

      int cLeft     = viewInfo[0].From;
      if( cLeft >= imgLeft)
        g.DrawLine(color, cLeft, imgTop, cLeft, imgBottom);

      for( int i= 0; i < viewInfo.Length; i++) {
        int cRight = viewInfo[i].Till;      // Inclusive
        if( cLeft != cRight && cRight <= imgRight)
          g.DrawLine(color, cRight, imgTop, cRight, imgBottom);
        cLeft = cRight;
      }
      // Undoes the translation by hand because no graphics container is used here.
      if( r.Left != 0 || r.Top != 0)
        g.TranslateTransform( -r.Left, -r.Top);
    }

    // -----------------------------------------------------------------------
    // Menu
    // -----------------------------------------------------------------------

    protected void _InitMenu() {
      _menu           = new ContextMenuStrip();
      _subMenuGoto    = new LocalizedMenuItem(localiz_MenuItemGoto, _menu);
      _subMenuRemove  = new LocalizedMenuItem(localiz_MenuItemRemove, _menu);
      _menuItemRemoveAll  = new LocalizedMenuItem(localiz_MenuItemRemoveAll, _menu);
      _menuSeparator     = new ToolStripSeparator();
      _menuItemEdit   = new LocalizedMenuItem(localiz_MenuItemEdit, _menu);
      MenuBuilder.CreateCloseMenuItem(_menu);

      _menu.Items.Add(_subMenuGoto);
      _menu.Items.Add(_subMenuRemove);
      _menu.Items.Add(_menuItemRemoveAll);
      _menu.Items.Add(_menuSeparator);
      _menu.Items.Add(_menuItemEdit);

      _menuItemRemoveAll.Click  += _menuItemRemoveAll_Click;
      _menuItemEdit.Click += _menuItemEdit_Click;
    }

    protected void _ShowMenu(Point location) {
      if( _cursors.Count == 0)
        return;

      List<MenuBuilder.ItemInfo>    addItems = new List<MenuBuilder.ItemInfo>();

      // Up to 10 cursors are listed flat. Beyond that they are grouped in blocks of 10. Example:
      // 23 cursors give 3 blocks, the last titled "Cursors 21-30" with 3 entries.
      if( _cursors.Count <= 10) {
        for( int i= 0; i < _cursors.Count; i++) {
          double cur = _cursors[i];
          string name = _axis.FormatValue( cur, null);
          MenuBuilder.ItemInfo item = new MenuBuilder.ItemInfo( cur, name, "");
          addItems.Add( item);
        }
      } else {
        int  itemCount = _cursors.Count / 10;
        if( itemCount*10 < _cursors.Count)
          itemCount++;
        string categoryName;
        for( int block = 0; block < itemCount; block++) {
          int blockStart = block * 10;
          categoryName = string.Format( "Cursors {0}-{1}", blockStart+1, blockStart+10);

          for( int i= 0; i < 10; i++) {
            int cursorI = blockStart + i;
            if( cursorI >= _cursors.Count)
              break;

            double cur = _cursors[cursorI];
            string name = _axis.FormatValue( cur, null);
            MenuBuilder.ItemInfo item = new MenuBuilder.ItemInfo( cur, name, categoryName);
            addItems.Add( item);
          }
        }
      }

      // The Remove submenu needs its own item objects. Each clone keeps its Goto original in
      // Associations so the remove handler can recolour that entry.
      List<MenuBuilder.ItemInfo>    addItems2 = new List<MenuBuilder.ItemInfo>(addItems.Count);
      foreach( MenuBuilder.ItemInfo item in addItems) {
        MenuBuilder.ItemInfo item2 = item.Clone();
        item2.Associations.Add(item);
        addItems2.Add( item2);
      }

      // The submenus are rebuilt on every open, so they always reflect the current cursor list.
      MenuBuilder.DestroyMenu( _subMenuGoto.DropDown, false);
      MenuBuilder.DestroyMenu( _subMenuRemove.DropDown, false);

      MenuBuilder  builderGoto = new MenuBuilder( addItems, true);
      MenuBuilder  builderDel  = new MenuBuilder( addItems2, false);
      builderGoto.AppendMenuItemsTo( _subMenuGoto.DropDown);
      builderDel.AppendMenuItemsTo( _subMenuRemove.DropDown);
      builderGoto.OnItemStateChanged += _MenuItemStateChanged_Goto;
      builderDel.OnItemStateChanged  += _MenuItemStateChanged_Remove;

      _menuSeparator.Visible = _allowCursorsForm;
      _menuItemEdit.Visible  = _allowCursorsForm;

      _menu.Show( location);
    }

    protected void _MenuItemStateChanged_Goto( MenuBuilder.ItemInfo item) {
      if( !( item.Tag is double))
        return;
      double cursorValue = (double) item.Tag;

      int leftLimit  = 0;
      int rightLimit = _axis.Length - 1;
      int cCurr      = (int) _axis.ValueToScreenSaturated( cursorValue);
      // Goto scrolls only when the cursor is off screen. It then centres the view on the cursor's
      // value.
      if( cCurr < leftLimit || cCurr > rightLimit) {
        int     mid = (leftLimit+rightLimit) / 2;
        _axis.SetView(cursorValue, cursorValue, mid, mid);
        if( CursorsUpdated != null)
          CursorsUpdated(this, true);
      }
    }

    protected void _MenuItemStateChanged_Remove( MenuBuilder.ItemInfo item) {
      if( !( item.Tag is double))
        return;
      double cursorValue = (double) item.Tag;

      // The Remove entries act as toggles. Unchecking one restores the cursor, and its Goto twin
      // shows red while removed.
      if( !item.Checked)
        AddCursor( cursorValue);
      else
        RemoveCursor( cursorValue);

      foreach( MenuBuilder.ItemInfo info in item.Associations) {
        ((MenuBuilder.MenuItemInfo) info).ForeColor = item.Checked ? Color.Red : SystemColors.ControlText;
      }
      if( CursorsUpdated != null)
        CursorsUpdated(this, false);
    }

    protected void _menuItemRemoveAll_Click( object sender, EventArgs e) {
      RemoveAllCursors();
    }

    protected void _menuItemEdit_Click( object sender, EventArgs e) {
      // The form is shown below the panel at its left edge. It is non-modal and owned by the
      // panel.
      CursorsForm form = new CursorsForm(this);
      form.Show( _panel);
      form.Location = _panel.PointToScreen(new Point(0, _panel.Height));
    }


    // -----------------------------------------------------------------------
    // Toolbar Button
    // -----------------------------------------------------------------------

    /// <summary>
    /// Gets related toolbar button to enable depict cursor panel.
    /// </summary>
    internal ToolStripButton Button {
      get {
        if( _button == null)
          _button = _CreateButton();
        return _button;
      }
    }

    /// <summary>
    /// Creates the toolbar button.
    /// </summary>
    /// <returns>The button.</returns>
    protected ToolStripButton _CreateButton() {
      ToolStripButton button  = new ToolStripButton();
      button.Tag         = this;
      button.CheckOnClick= true;
      button.Name        = "tsbShowXMeasTool" + _Index.ToString(CultureInfo.InvariantCulture);
      button.Size        = new System.Drawing.Size(23, 22);
      button.DisplayStyle= ToolStripItemDisplayStyle.Image;
      button.ImageTransparentColor
                         = Color.Magenta;
      _UpdateButtonText(button);
      button.Click += _button_Click;
      return button;
    }

    /// <summary>
    /// Updates the toolbar text.
    /// </summary>
    /// <param name="button">The button.</param>
    /// <seealso cref="ButtonText"/>
    /// <seealso cref="ButtonTextColor"/>
    private void _UpdateButtonText(ToolStripButton button) {
      // A fresh bitmap is taken each time so the letter is drawn on a clean image rather than over
      // the previous text.
      button.Image      = new Bitmap(doc.Resources.XMeasTool);

      if (_buttonToolTipOverride == null)
        button.Text     = GraphControlLocalization.localiz_Menu_ShowXAxisMeasTool_Text.GetTranslation() + " " + ButtonText;
      else
        button.Text     = _buttonToolTipOverride;

      using(Graphics g = Graphics.FromImage(button.Image)) {
        using(Font fnt = new Font("Tahoma", 7, FontStyle.Bold)) {
          using(StringFormat nearfmt = new StringFormat()) {
            nearfmt.Alignment     = StringAlignment.Center;
            nearfmt.LineAlignment = StringAlignment.Near;

            // The rectangle starts 2 pixels above the image and is 2 pixels taller, which shifts
            // the top-aligned letter up to make room.
            RectangleF r = new RectangleF(0f, -2f, button.Image.Size.Width, button.Image.Size.Height+2);
            using(Brush b = new SolidBrush(_buttonTextColor))
              g.DrawString( ButtonText, fnt, b, r, nearfmt);
          }
        }
      }
    }

    private void _button_Click(object sender, EventArgs e) {
      if( (sender as ToolStripButton) != _button)
        return;
      // Toggling through the property raises CollapsedChanged, which lets the owner show or hide
      // the strip.
      Collapsed = !Collapsed;
    }


    // -----------------------------------------------------------------------
    // Cursor operations
    // -----------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the maximum allowed number of cursors simulaneously set to the measure tool control.
    /// </summary>
    /// <remarks>
    /// If the property is set, excess cursors are deleted starting from the rightmost ones.
    /// </remarks>
    /// <see cref="DrawPanel"/>
    public int MaxCursorsCount {
      get { return _maxCursorsCount; }
      set {
        if( _maxCursorsCount == value)
          return;
        if( value <= 0)
          throw new ArgumentOutOfRangeException( "value", value, "Positive value expected.");
        lock( this) {
          _maxCursorsCount = value;
          // The list is sorted, so dropping everything from index value onward removes the
          // rightmost cursors. Example: 5 cursors with a new limit of 3 drops the 4th and 5th.
          if( _cursors.Count < value)
            return;
          _cursors.RemoveRange( value, _cursors.Count - value);
          _modified = true;
        }
      }
    }

    /// <summary>
    /// Gets the number of cursors set to the measure tool control.
    /// </summary>
    public int CursorCount {
      get { return _cursors.Count; }
    }

    /// <summary>
    /// Gets the copy of collection of cursors set to the measure tool control.
    /// </summary>
    /// <remarks>
    /// The cursors are sorted, duplicates are not allowed. The size of the collection, if retreived through <see cref="ICollection.Count"/>, will not be > <see cref="MaxCursorsCount"/>.
    /// </remarks>
    public List<double> Cursors {
      get { lock( this) {
        return new List<double>( _cursors);
      }}
    }

    /// <summary>
    /// Replaces cursors collection with another cursor collection.
    /// </summary>
    /// <param name="axisValues">The list of X coordinates of the cursors being set. Duplicates and unordering are allowed, some elements may be removed from the lead disregarding <see cref="MaxCursorsCount"/>. May not be null.</param>
    /// <returns>true if all the required cursors are set successfully; false otherwise.</returns>
    public bool SetCursors(IList<double> axisValues) {
      bool result =  true;
      lock( this) {
        if( _cursors.Count == 0 && axisValues.Count == 0)
          return true;

        if( _cursors.Count == axisValues.Count) {
          bool sameOrder = false;
          for( int i= 0; i < axisValues.Count; i++)
            if( _cursors[i] != axisValues[i]) {
              sameOrder = true;
              break;
            }
          if( !sameOrder)
            return true;
        }
        // Rebuilding through _AddCursor sorts the input, drops duplicates and stops adding at
        // MaxCursorsCount. Any skipped value makes the result false.
        _cursors.Clear();
        for( int i= 0; i < axisValues.Count; i++)
          result &= _AddCursor(axisValues[i]);
        _modified = true;
      }
      if( CursorsUpdated != null)
        CursorsUpdated(this, false);
      return result;
    }

    /// <summary>
    /// Adds the cursor with the specified X-value.
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <returns>true on success, false on failure which may be caused by one of the following reasons:
    /// <list type="bullet">
    /// <item>the measurement tool's cursor collection is full;</item>
    /// <item>a cursor already exists with the given coordinate and dragging is not active.</item>
    /// </list></returns>
    public bool AddCursor(double axisValue) {
      if( !_AddCursor( axisValue))
        return false;
      if( CursorsUpdated != null)
        CursorsUpdated(this, false);
      return true;
    }

    /// <summary>
    /// Internal method used to add cursors. External code must not call it directly; call '<see cref="AddCursor(double)"/>' instead!
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <returns>true on success, false on failure which may be caused by one of the following reasons:
    /// <list type="bullet">
    /// <item>the measurement tool's cursor collection is full;</item>
    /// <item>a cursor already exists with the given coordinate and dragging is not active.</item>
    /// </list></returns>
    private bool _AddCursor(double axisValue) {
      if( !Check.Valid(axisValue))
        return false;

      lock( this) {
        // Values failing Check.Valid are rejected before the lock, and a full collection rejects
        // further additions.
        if( _cursors.Count == _maxCursorsCount)
          return false;
        // BinarySearch keeps the list in ascending order. A negative result is the bitwise
        // complement of the insertion point.
        int i = _cursors.BinarySearch( axisValue);
        // Equal values are accepted only while a drag is active, so a dragged cursor can pass over
        // another. EndDrag merges such pairs.
        if( !_drag && i >= 0)
          return false;
        if( i < 0)
          i = ~i;
        _cursors.Insert( i, axisValue);
        _modified = true;
      }
      return true;
    }

    /// <summary>
    /// Removes a cursor with the specified X-value, if any, set at the moment of the method call.
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <returns>true on success, false on failure meaning that no cursor exists with the given coordinate.</returns>
    public bool RemoveCursor(double axisValue) { return RemoveCursor( axisValue, 0); }

    /// <summary>
    /// Internal method used to remove cursors. External code must not call it directly; call '<see cref="RemoveCursor(double)"/>' instead!
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <param name="distance">Allowed screen distance in pixels to find an existing cursor near the given coordinate when a cursor with precisely equal X coordinate does not exist.</param>
    /// <returns>true on success, false on failure meaning that no cursor exists with the given coordinate in its width (and screen distance not less than the specified minimum).</returns>
    internal bool RemoveCursor(double axisValue, int distance) {
      if( !Check.Valid( axisValue) || distance < 0)
        return false;

      lock( this) {
        int     i = _FindCursorAt( axisValue, distance);
        if( i < 0)
          return false;
        _cursors.RemoveAt( i);
        _modified = true;
      }
      if( CursorsUpdated != null)
        CursorsUpdated(this, false);
      return true;
    }

    /// <summary>
    /// Removes all cursors from the cursor collection of the tool.
    /// </summary>
    public void RemoveAllCursors() {
      lock( this) {
        if( _cursors.Count == 0)
          return;
        _cursors.Clear();
        _modified = true;
      }
      if( CursorsUpdated != null)
        CursorsUpdated(this, false);
    }

    /// <summary>
    /// Moves a cursor to the new X coordinate unrestricted by the axis' view.
    /// </summary>
    /// <param name="curValue">Original X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <param name="newValue">New X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <returns>true if successfull; false otherwise meaning that a cursor with the original coordinate does not exist.</returns>
    public bool MoveCursor(double curValue, double newValue) {
      lock( this) {
        int cursorIndex = _FindCursorAt( curValue, 0);
        if( cursorIndex < 0)
          return false;

        // Found and already at the target, so nothing changes and no event is raised.
        if( curValue == newValue)
          return true;

        // The move is a remove followed by a sorted insert, so the cursor's index can change.
        _cursors.RemoveAt( cursorIndex);
        _modified = true;

        if( !_AddCursor(newValue)) {
          _cursors.Insert( cursorIndex, curValue);
          return false;
        }
      }
      if( CursorsUpdated != null)
        CursorsUpdated(this, false);
      return true;
    }

    /// <summary>
    /// Searches for a specified X coordinate in the cursor collection with an optional maximum screen distance.
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view>.</param>
    /// <param name="resultLeft">Receives X coordinate of the left cursor surrounding the given X coordinate, if any; 0 otherwise.</param>
    /// <param name="resultRight">Receives X coordinate of the right cursor surrounding the given X coordinate, if any; 0 otherwise.</param>
    /// <returns>true if result values have been successfully set (the given X coordinate is between two adjacent cursors); false otherwise.</returns>
    public bool GetMeasureAt( double axisValue, out double resultLeft, out double resultRight) {
      resultLeft  = 0;
      resultRight = 0;
      if( !Check.Valid( axisValue))
        return false;
      lock( this) {
        // Only values strictly between the outer cursors count. A value exactly on a cursor is not
        // inside a gap.
        if( _cursors.Count == 0 || axisValue <= _cursors[0] || axisValue >= _cursors[_cursors.Count-1])
          return false;
        int i = _cursors.BinarySearch( axisValue);
        if( i >= 0)
          return false;
        i = ~i;
        if( i <= 0 || i >= _cursors.Count)
          return false;
        resultLeft  = _cursors[i-1];
        resultRight = _cursors[i];
      }
      return true;
    }

    /// <summary>
    /// Searches for a specified X coordinate in the cursor collection with an optional maximum screen distance.
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <param name="distance">Allowed screen distance in pixels to find an existing cursor near the given coordinate when a cursor with precisely equal X coordinate does not exist.</param>
    /// <param name="result">Receives X coordinate of the found cursor; 'double.NaN' if none found.</param>
    /// <returns>true if a cursor was found with the given X coordinate or within the given distance; false otherwise.</returns>
    public bool FindCursorAt( double axisValue, int distance, out double result) {
      result = double.NaN;
      lock( this) {
        int     i = _FindCursorAt( axisValue, distance);
        if( i < 0)
          return false;
        result = _cursors[i];
      }
      return true;
    }

    /// <summary>
    /// Internal method used to find cursors. External code must not call it directly; call '<see cref="FindCursorAt(double, int, out double)">FindCursorAt</see>' instead!
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor, unrestricted by the axis' view.</param>
    /// <param name="distance">Allowed screen distance in pixels to find an existing cursor near the given coordinate when a cursor with precisely equal X coordinate does not exist.</param>
    /// <returns>Index of found cursor in <see cref="Cursors"/> collection, if found; -1 otherwise, meaning that a cursor was not found with the given X coordinate or within the given distance.</returns>
    protected int _FindCursorAt( double axisValue, int distance) {
      if( !Check.Valid( axisValue) || distance < 0)
        return -1;
      lock( this) {
        if( _cursors.Count == 0)
          return -1;
        int     i = _cursors.BinarySearch( axisValue);
        // An exact match is always returned regardless of distance.
        if( i >= 0)
          return i;
        if( distance == 0)
          return -1;

        i = ~i;

        double  dpLeft  = double.PositiveInfinity;
        double  dpRight = double.PositiveInfinity;
        if( i > 0)
          dpLeft = Math.Abs( _axis.ValueToScreen( axisValue) - _axis.ValueToScreen( _cursors[i-1]));
        if( i < _cursors.Count)
          dpRight = Math.Abs( _axis.ValueToScreen( axisValue) - _axis.ValueToScreen( _cursors[i]));

        // Picks the nearer neighbour in screen pixels, with a tie going to the left one. Example:
        // with distance 2, neighbours 1 and 1 pixel away return the left cursor, and a 3-pixel gap
        // on both sides finds none.
        if( dpLeft <= distance && dpLeft <= dpRight)
          return i-1;
        if( dpRight <= distance && dpRight < dpLeft)
          return i;
      }
      return -1;
    }

    /// <summary>
    /// Starts dragging a cursor from the specified X coordinate.
    /// </summary>
    /// <param name="axisValue">X coordinate of the cursor to drag, unrestricted by the axis' view.</param>
    /// <returns>true on success (the drag operation has been started); false otherwise, meaning that:
    /// <html>
    ///   <ul>
    ///     <li>another cursor is dragged at the moment; or</li>
    ///     <li>a cursor with the specified X coordinate does not exist in the tool collection.</li>
    ///   </ul>
    /// </html>
    /// </returns>
    public bool BeginDrag( double axisValue) {
      lock( this) {
        int     i = _FindCursorAt( axisValue, 0);
        if( i < 0)
          return false;
        // _dragFrom records the start so CancelDrag can restore it. _dragCurr tracks where the
        // dragged cursor is now.
        _dragFrom = _dragCurr = _cursors[i];
        _drag = true;
      }
      return true;
    }

    /// <summary>
    /// Moves a cursor being dragged to the new position (being dragged as well).
    /// </summary>
    /// <param name="axisValue">New X coordinate of the cursor to drag, unrestricted by the axis' view.</param>
    /// <returns>true if the drag operation continues successfully; false otherwise, meaning that no cursor is dragged at the moment, or the cursor being dragged is not found.</returns>
    public bool MoveDragTo( ref double axisValue) {
      bool placeSet = false;
      // A verification callback, when present, decides the position and replaces the 2-pixel tick
      // snapping.
      if( OnCursorPositionVerify != null) {
        axisValue = OnCursorPositionVerify( this, axisValue);
        placeSet = true;
      }
      lock( this) {
        double coord;
        // Snapping happens before the drag check, so callers get the adjusted value through ref
        // even when no drag is active.
        if( !placeSet && _axis.FindScaleTickValueAt(axisValue, 2, out coord))
          axisValue = coord;

        if( !_drag)
          return false;
        // The cursor is found by its current dragged value, so _dragCurr must be kept in step
        // after each move.
        if( !MoveCursor( _dragCurr, axisValue)) {
          CancelDrag();
          return false;
        }
        _dragCurr = axisValue;
      }
      return true;
    }

    /// <summary>
    /// Cancels currently active drag operation returning the cursor being dragged to its initial position before the drag was started.
    /// </summary>
    public void CancelDrag() {
      lock( this) {
        // Moves the cursor back to where the drag began, and then clears the drag state.
        if( _dragCurr != _dragFrom)
          MoveCursor( _dragCurr, _dragFrom);
        EndDrag();
      }
    }

    /// <summary>
    /// Completes the currently active drag operation leaving the cursor at its new position.
    /// </summary>
    public void EndDrag() {
      lock( this) {
        if( _dragCurr != _dragFrom) {
          int cursorIndex = _FindCursorAt( _dragCurr, 0);
          // A cursor dropped exactly onto another leaves two equal entries. One is removed so the
          // list returns to having no duplicates.
          if( cursorIndex >= 0 && cursorIndex+1 < _cursors.Count && _cursors[cursorIndex] == _cursors[cursorIndex+1])
            _cursors.RemoveAt(cursorIndex + 1);
        }

        _dragFrom = double.NaN;
        _dragCurr = double.NaN;
        _drag     = false;
      }
    }

    /// <summary>
    /// Gets the flag specifying whether dragging a cursor is started at the moment by one of the <see cref="BeginDrag"/>,
    /// <see cref="MoveDragTo"/> or <see cref="CancelDrag"/> methods.
    /// </summary>
    public bool DragMode {
      get { return _drag; }
    }


    // -----------------------------------------------------------------------
    // Events
    // -----------------------------------------------------------------------

    /// <summary>
    /// Raised when the tool has been collapsed or expanded.
    /// </summary>
    public event EventHandler CollapsedChanged;

    /// <summary>
    /// Raised when the tool has been enabled or disabled.
    /// </summary>
    public event EventHandler EnabledChanged;

    /// <summary>
    /// Raised when any mupulation with a cursor or cursor collection occured.
    /// </summary>
    public event OnCursorsUpdated CursorsUpdated;

    /// <summary>
    /// Gets or sets the flag specifying whether the tool is enabled.
    /// </summary>
    /// <remarks>
    /// If true, the tool handles mouse input.
    /// </remarks>
    public bool Enabled {
      get { return _enabled; }
      set {
        if( _enabled == value)
          return;
        _enabled = value;
        _modified = true;
        if( EnabledChanged != null)
          EnabledChanged( this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Gets or sets the flag specifying whether the user is allowed to invoke the cursor editing form.
    /// </summary>
    public bool AllowCursorsForm {
      get { return _allowCursorsForm; }
      set { _allowCursorsForm = value; }
    }

    /// <summary>
    /// Gets or sets the flag specifying whether the tool is collapsed.
    /// </summary>
    public bool Collapsed {
      get { return _collapsed; }
      set {
        if( _collapsed == value)
          return;
        _collapsed = value;
        _modified = true;
        if( CollapsedChanged != null)
          CollapsedChanged( this, EventArgs.Empty);
      }
    }


    // -----------------------------------------------------------------------
    // Helper routines
    // -----------------------------------------------------------------------

    /// <summary>
    /// Calculates height of the completely drawn tool depending on its current signal view.
    /// </summary>
    /// <param name="g">GDI+ environment.</param>
    /// <returns>The calculated height of the tool in pixels.</returns>
    /// <remarks>
    /// The returned value depends on the signal currently showed by the tool. Returns 0 for a collpased tool.
    /// </remarks>
    public int GetHeight(DrawBuffer g) {
      if( _collapsed)
        return 0;
      int     labelHeight  = GetLabelTextHeight(g);
      int     cursorsHeight= GetCursorIdxHeight(g);

      // Cursor numbers are centred half a label height above the measure line, so only their part
      // above the label row adds height. Example: cursor font 12 and label 14 give 5 + 14 = 19
      // pixels.
      int     complTopHeight  = Math.Max( 0, cursorsHeight - (labelHeight / 2));
      int     complBotHeight  = labelHeight;

      int     complHeight     = 0;
      complHeight += complTopHeight;
      complHeight += complBotHeight;

      return complHeight;
    }

    /// <summary>
    /// Method may be used to get height of any measure text to undestand the size of the corresponding text placeholder.
    /// </summary>
    /// <param name="g">GDI+ environment.</param>
    /// <returns>The calculated height of text intended for measurement.</returns>
    public int GetLabelTextHeight( DrawBuffer g) {
      return g.GetFontHeight( TextFont.Info, true);
    }

    /// <summary>
    /// Method may be used to get height of index numbers shown near each cursor.
    /// </summary>
    /// <param name="g">GDI+ environment.</param>
    /// <returns>The calculated height of index numbers text.</returns>
    public int GetCursorIdxHeight( DrawBuffer g) {
      return g.GetFontHeight( CursorFont.Info, true);
    }

    /// <summary>
    /// Gets collection of view information of cursors based on the current view for the axis.
    /// </summary>
    public ViewInfo[] ViewData {
      get {
        // A collapsed or disposed tool reports no entries, and every Draw method returns early on
        // an empty array.
        if( _disposed || _collapsed)
          return new ViewInfo[0];
        _UpdateViewData();
        // Returns a copy so callers can iterate while the cache is rebuilt.
        return _viewData.ToArray();
      }
    }

    /// <summary>
    /// Internal method to update <see cref="_viewData"/>  cache field. External code must not call this method directly; it is called when needed by methods of the tool itself.
    /// </summary>
    private void _UpdateViewData() {
      // This is an unlocked fast path. The cache is rebuilt only when cursors or flags changed or
      // the axis length or visible range moved.
      if( !_modified && _axisLength == _axis.Length && _axisMin == _axis.MinValue && _axisMax == _axis.MaxValue)
        return;
      lock( this) {
        _modified  = false;
        _axisLength = _axis.Length;
        _axisMin   = _axis.MinValue;
        _axisMax   = _axis.MaxValue;
        _viewData.Clear();

        if( _cursors.Count == 0)
          return;

        // Cursors are sorted, so each ViewInfo describes the gap between cursor i-1 (From) and
        // cursor i (Till). Index is i, and the drawing code labels the right end Index+1.
        int     x0 = (int) Math.Floor( _axis.ValueToScreenSaturated( _cursors[0]));
        // A single cursor has no gap to measure. It becomes a zero-length entry, and only when it
        // lies inside the visible range.
        if( _cursors.Count == 1) {
          if( _axisMin <= _cursors[0] && _cursors[0] <= _axisMax)
            _viewData.Add( new ViewInfo(x0));
          return;
        }

        for( int i= 1; i < _cursors.Count; i++) {
          // Because the list is sorted, once a gap's left cursor is past the visible maximum every
          // later gap is too.
          if( _cursors[i-1] > _axisMax)
            return;
          int     x1  = (int) Math.Floor( _axis.ValueToScreenSaturated( _cursors[i]));
          // Gaps lying wholly left of the visible minimum are skipped. x0 still advances so the
          // next gap starts at the right pixel.
          if( _cursors[i] >= _axisMin) {
            string  text = _axis.FormatValueDelta( _cursors[i], _cursors[i-1], _axis.Precision);
            _viewData.Add( new ViewInfo( i, x0, x1, text));
          }
          // Each gap's right pixel becomes the next gap's left pixel, so adjacent entries share a
          // boundary.
          x0 = x1;
        }
      }
    }

    /// <summary>
    /// Gets flag specifying whether any cursor has been changed since the axis view information was last updated.
    /// </summary>
    public bool Modified {
      get { return _modified; }
    }

    /// <summary>
    /// Gets or sets color of <see cref="ForePen"/>.
    /// </summary>
    public Color ForeColor {
      get { return ForePen.Info.Color; }
      set {
        if( ForePen.Info.Color == value)
          return;
        PenDescr pen0 = ForePen.Info.Clone();
        pen0.Color = value;
        // A pen bound to a theme element (non-null ID) is swapped for an unbound copy so the
        // shared theme pen is left unchanged. An unbound pen is edited in place.
        if( ForePen.ID != null)
          ForePen = new ThemePen( null, ForePen.Name, pen0);
        else
          ForePen.Info = pen0;
      }
    }

    /// <summary>
    /// Gets dashed pen from Pen.
    /// </summary>
    private PenDescr ForePenDashed {
      get {
        if( _forePenDashed == null)
          _forePenDashed = new PenDescrModif( (parent) => new DashPenDescr( parent.Color, parent.Width, (_Index % 2) * 3, new float[] {2,4}));
        // The modifier derives the dashed pen from whatever ForePen holds at draw time, so theme
        // or colour changes reach the dashed lines too.
        return _forePenDashed.GetPen( ForePen.Info);
      }
    }

    /// <summary>
    /// Gets or sets color of <see cref="BackBrush"/>.
    /// </summary>
    public Color BackColor {
      get { return BackBrush.Info.Color; }
      set {
        if( BackBrush.Info.Color == value)
          return;
        BrushDescr  brush = BackBrush.Info.Clone();
        brush.Color = value;
        // Same rule as ForeColor: theme-bound brushes are replaced by an unbound copy, and unbound
        // ones are edited in place.
        if( BackBrush.ID != null)
          BackBrush = new ThemeBrush( null, BackBrush.Name, brush);
        else
          BackBrush.Info = brush;
      }
    }

    /// <summary>
    /// Updates theme elements.
    /// </summary>
    /// <param name="theme">New theme. Inconsistent results, including exceptions, are possible if this value is outside the <see cref="Axis.ParentControl"/> tree.</param>
    public void UpdateStyleFromTheme(Theme theme) {
      // A null element takes the tool's default theme ID. A bound element is re-resolved by its ID
      // in the new theme. An unbound element keeps its own values.
      if (ForePen == null)
        ForePen = theme.FindElementByID<ThemePen>(GraphControlTheme.AxisToolForePenID);
      else if( ForePen.ID != null)
        ForePen = theme.FindElementByID<ThemePen>(ForePen.ID);
      if (BackBrush == null)
        BackBrush = theme.FindElementByID<ThemeBrush>(GraphControlTheme.AxisToolBackBrushID);
      else if (BackBrush.ID != null)
        BackBrush = theme.FindElementByID<ThemeBrush>(BackBrush.ID);
      if( TextFont == null)
        TextFont = theme.FindElementByID<ThemeFont>(GraphControlTheme.AxisToolFontID);
      else if( TextFont.ID != null)
        TextFont = theme.FindElementByID<ThemeFont>(TextFont.ID);
      if (CursorFont == null)
        CursorFont = theme.FindElementByID<ThemeFont>(GraphControlTheme.AxisToolCursorFontID);
      else if( CursorFont.ID != null)
        CursorFont = theme.FindElementByID<ThemeFont>(CursorFont.ID);
    }

    protected void _CopyThemeElementsReferences(AxisMeasureTool template) {
      // Theme-bound elements are shared by reference so the copy follows theme changes. Unbound
      // ones are cloned so later edits on one tool do not affect the other.
      BackBrush  = template.BackBrush.ID  != null ? template.BackBrush  : (ThemeBrush ) template.BackBrush.Clone();
      ForePen    = template.ForePen.ID    != null ? template.ForePen    : (ThemePen  ) template.ForePen.Clone();
      TextFont   = template.TextFont.ID   == null ? template.TextFont   : (ThemeFont  ) template.TextFont.Clone();
      CursorFont = template.CursorFont.ID == null ? template.CursorFont : (ThemeFont  ) template.CursorFont.Clone();
    }

    /// <summary>
    /// Returns substring of the specified text that is short enough to be drawn in the specified width.
    /// </summary>
    /// <param name="drawer">The drawing environment.</param>
    /// <param name="font">The font.</param>
    /// <param name="text">String to measure, returns substring of itself.</param>
    /// <param name="textWidth">Receives width of the substring.</param>
    /// <returns>The shortened string.</returns>
    private static string GetShortText( DrawBuffer drawer, ThemeFont font, string text, ref float textWidth) {
      float        maxTextWidth = textWidth;
      bool         addedDots    = false;
      while( true) {
        if( string.IsNullOrEmpty( text)) {
          textWidth = 0;
          break;
        }

        textWidth = drawer.MeasureString( text, font.Info).Width;
        // A non-positive maximum means unlimited width, and the text is returned whole.
        if( textWidth < maxTextWidth || maxTextWidth <= 0)
          break;

        // The ellipsis is appended once. After that the character just before "..." is removed
        // each pass, so the visible text shrinks from its end.
        if( !addedDots) {
          text += "...";
          addedDots = true;
        }
        // Strings shorter than 4 characters are trimmed from the front, which still reaches the
        // empty-string exit.
        if (text.Length < 4)
          text = text.Remove(0, 1);
        else
          text = text.Remove(text.Length - 4, 1);
      }
      return text;
    }


    // -----------------------------------------------------------------------
    // Serialization
    // -----------------------------------------------------------------------

    protected  AxisMeasureTool() {
      // Used only by deserialization. The axis and index are not set here, and the fields come
      // from DeserializeProperties.
      _InitializeLocalizations();
    }

    public int GetVersion() { return Version; }

    public int GetTypeId() { return TypeID; }

    public int GetSize() {
      // Must list the same fields in the same order as SerializeProperties, with 8 bytes assumed
      // per cursor value.
      return  Serializer.GetSize( GetVersion()) +
              Serializer.GetSize( _enabled) +
              Serializer.GetSize( _collapsed) +
              Serializer.GetSize( _maxCursorsCount) +
              Serializer.GetSize( _cursors.Count) + Serializer.GetSize( 0.0) * _cursors.Count +
              Serializer.GetSize( ForePen) +
              Serializer.GetSize( BackBrush) +
              Serializer.GetSize( TextFont) +
              Serializer.GetSize( CursorFont);
    }

    public void Serialize(BinaryWriter binWriter) { Serializer.Serialize(this, binWriter); }

    public virtual void SerializeProperties(Serializer s) {
      if( s.ParentObject != this)
        throw new ArgumentException( "Serializer must be created from this object!", "s");

      // The write order is the file format. DeserializeProperties reads the fields in exactly this
      // sequence, and any change needs a new Version.
      s.Write( Version);
      s.Write( _enabled);
      s.Write( _collapsed);
      s.Write( _maxCursorsCount);
      s.Write( _cursors.Count);
      foreach( double cursor in _cursors)
        s.Write( cursor);

      s.Write(ForePen);

      s.Write(BackBrush);

      s.Write(TextFont);
      s.Write(CursorFont);
    }

    public void DeserializeProperties(Deserializer s) {
      int     version = s.ReadInt32();
      // Streams with a version below 1 leave the tool at its constructed defaults.
      if( version < 1)
        return;

      _enabled      = s.ReadBoolean();
      _collapsed    = s.ReadBoolean();
      // The limit is restored before the cursors, so extra stored values are rejected by
      // AddCursor.
      _maxCursorsCount = s.ReadInt32();

      int     cursors = s.ReadInt32();
      for( int i= 0; i < cursors; i++)
        AddCursor( s.ReadDouble());

      ForePen = s.Read<ThemePen>();

      BackBrush = s.Read<ThemeBrush>();

      TextFont = s.Read<ThemeFont>();
      CursorFont = s.Read<ThemeFont>();
    }


    // -----------------------------------------------------------------------
    // Localization
    // -----------------------------------------------------------------------

    private static void _InitializeLocalizations() {
      GraphControlLocalization.InitializeLocalizations();

      lock( LocalizationMan.Inst) {
        // The sentences are created once per process. The lock keeps concurrent first
        // constructions from racing.
        if (localiz_MenuItemEdit != null)
          return;

        if( localiz_MenuItemEdit == null) localiz_MenuItemEdit = new LocalizSentence("en", "Edit...", "ru", "Редактировать...", "de", "Bearbeiten...");
        if( localiz_MenuItemGoto == null) localiz_MenuItemGoto = new LocalizSentence("en", "Goto...", "ru", "Перейти...", "de", "Gehe zu...");
        if( localiz_MenuItemRemove == null) localiz_MenuItemRemove = new LocalizSentence("en", "Remove...", "ru", "Удалить...", "de", "Entfernen...");
        if( localiz_MenuItemRemoveAll == null) localiz_MenuItemRemoveAll = new LocalizSentence("en", "Remove All", "ru", "Удалить все", "de", "Alle entfernen");
      }
    }

    private static LocalizSentence     localiz_MenuItemEdit;
    private static LocalizSentence     localiz_MenuItemGoto;
    private static LocalizSentence     localiz_MenuItemRemove;
    private static LocalizSentence     localiz_MenuItemRemoveAll;

  } // class AxisMeasureTool
} // namespace GraphComponent
