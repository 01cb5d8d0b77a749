/*
 * Represents a labeled point on a graph: a world X/Y position, a caption, an anchor for where the
 * caption box sits relative to the cross, a group 0..2 that selects themed styles, and a cross
 * size. GetMarkerViewInfo maps the position to pixels through the x axis and the graph's own axis
 * and lays out the caption box. DrawMarker draws the cross, box and text from that layout. Brush,
 * pen and font are looked up in the theme by a group-suffixed ID and rebound on theme change.
 * Setting a color directly detaches that element from the theme. Serialization writes a version
 * and then the fields in a fixed order, which DeserializeProperties reads back.
 */
using System;
using System.Drawing;
using System.IO;
using Libraries;
using Libraries.Themes;
using Libraries.Drawing;
using Libraries.Serialization;
using GraphComponent.Resources;

namespace GraphComponent
{
	public class Marker : ISerializer, ICloneable
	{
		const string	MsgThemeColorOverridden = "Marker colors should be modified through"
			+ " Theme.FindElementByID(Marker.xxxxxColorNameID).Value = ...!\n"
			+ "Remove this assert if you allow overriding theme colors";

		private const int	Version = 1;

		private int			_group;
		public double		X;
		public double		Y;
		private string		_caption = "";
		public AnchorXY		Anchor;

		public ThemeBrush	BackBrush;
		public ThemePen		ForePen;
		/// <summary>
		/// Takes the static default at construction; later changes to CrossSizeDefault do not
		/// affect existing markers.
		/// </summary>
		private int			_crossSize = CrossSizeDefault;
		/// <summary>
		/// Cached caption size, valid for the DPI stored in _dpi; setting _dpi to Empty forces a
		/// new measurement.
		/// </summary>
		protected SizeF		_textSize;
		protected SizeF		_dpi;

		public ThemeFont	ThemeFont;

		/// <summary>
		/// Converts the fore pen description into a brush used to draw the caption text.
		/// </summary>
		private BrushDescrModif	_forePenToBrush = BrushDescrModif.CreateBrushFromPenModif();

		public Marker(PointD point, string caption, AnchorXY anchor, int group, Theme theme)
			: this(point.X, point.Y, caption, anchor, group, theme)
		{
		}

		public Marker(double x, double y, string caption, AnchorXY anchor, int group, Theme theme)
		{
			X = x;
			Y = y;
			_caption = caption;
			Anchor = anchor;
			// Goes through the Group property so the value is clamped before UpdateStyleFromTheme
			// uses it to pick the group's style elements.
			Group = group;

			UpdateStyleFromTheme(theme);
		}

		/// <summary>
		/// Three groups, matching the three numbered suffixes in ThemeElements.
		/// </summary>
		public static int	GroupsCount { get { return 3; } }

		/// <summary>
		/// How the host sorts markers into groups; this version keeps the group given to each marker.
		/// </summary>
		public enum GroupingType
		{
			None,
		}

		public int	Group
		{
			get { return _group; }
			// Clamped to 0..GroupsCount-1; e.g. 5 becomes 2 and -1 becomes 0.
			set { _group = Math.Min(Math.Max(value, 0), Marker.GroupsCount - 1); }
		}

		public string	Caption
		{
			get { return _caption; }
			set
			{
				_caption = value;
				// Clearing the DPI key makes the next GetMarkerTextSize measure the new caption.
				_dpi = SizeF.Empty;
			}
		}

		public AnchorX	AnchorX
		{
			// The low three bits of Anchor hold the horizontal part, and bits 3 to 5 hold the
			// vertical part. The results are compared directly with AnchorX and AnchorY members,
			// so those enums must use the same bit positions.
			get { return (AnchorX) ((int) Anchor & 0x07); }
		}
		public AnchorY	AnchorY
		{
			get { return (AnchorY) ((int) Anchor & 0x38); }
		}

		public int	CrossSize
		{
			get { return _crossSize; }
			set
			{
				// Validation runs only on a real change; ValidateCrossSize throws below 3 and
				// rounds even values up to odd.
				if (_crossSize != value) {
					_crossSize = ValidateCrossSize(value);
				}
			}
		}
		public static int	CrossSizeDefault
		{
			get { return _crossSizeDefault; }
			set
			{
				if (_crossSizeDefault != value) {
					_crossSizeDefault = ValidateCrossSize(value);
				}
			}
		}

		private static int _crossSizeDefault = 7;

		/// <summary>
		/// Returns false, with TextPos (-1,-1) and an empty TextRect, when the marker's pixel lies
		/// outside 0..Length on either axis; otherwise it fills in the caption layout and returns
		/// true.
		/// </summary>
		public virtual bool GetMarkerViewInfo(DrawBuffer g, GraphWrapper graph, Axis xAxis, out MarkerViewInfo markerViewInfo)
		{
			markerViewInfo = new MarkerViewInfo();
			markerViewInfo.GraphWrapper = graph;

			int x = (int)Math.Floor(xAxis.ValueToScreenSaturated(X));
			int y = (int)Math.Floor(graph.Axis.ValueToScreenSaturated(Y));
			markerViewInfo.MarkerPos = new Point(x, y);

			if (markerViewInfo.MarkerPos.X < 0 || markerViewInfo.MarkerPos.X > xAxis.Length
				|| markerViewInfo.MarkerPos.Y < 0 || markerViewInfo.MarkerPos.Y > graph.Axis.Length)
			{
				markerViewInfo.TextPos = new Point(-1, -1);
				markerViewInfo.TextRect = new Rectangle(-1, -1, 0, 0);
				return false;
			}

			#region Calc text rectangle

			SizeF size = GetMarkerTextSize(g);

			// Half sizes are rounded up and doubled, so the box has even size around its center;
			// e.g. a text width of 33.2 gives half 17 and width 34.
			int textHalfWidth = (int)Math.Ceiling(size.Width/2f);
			int textWidth = textHalfWidth * 2;
			int textHalfHeght = (int)Math.Ceiling(size.Height/2f);
			int textHeight = textHalfHeght * 2;

			// dd keeps the box one pixel clear of the cross arm. xd and yd add one more pixel on
			// the axis facing the cross when the box is centered on the other axis.
			int dd = CrossSize/2 + 1;
			int xd = textHalfWidth + dd + (AnchorY == AnchorY.Middle? 1 : 0);
			int yd = textHalfHeght + dd + (AnchorX == AnchorX.Center? 1 : 0);

			// E.g. marker x=100, cross 7 (dd=4), text half-width 17 and AnchorY Middle (xd=22).
			// Right puts the box at 105..139, Center at 83..117, and Left at 61..95.
			if (AnchorX == AnchorX.Right)
				x += xd - textHalfWidth;
			else if (AnchorX == AnchorX.Center)
				x -= textHalfWidth;
			else if (AnchorX == AnchorX.Left)
				x -= xd + textHalfWidth;

			// Same layout vertically: Top moves the box toward larger y, Bottom toward smaller y,
			// and Middle centers it on the marker row.
			if (AnchorY == AnchorY.Top)
				y += yd - textHalfHeght;
			else if (AnchorY == AnchorY.Middle)
				y -= textHalfHeght;
			else if (AnchorY == AnchorY.Bottom)
				y -= yd + textHalfHeght;

			#endregion

			// Text origin is at the box's horizontal center and one pixel below its top edge.
			markerViewInfo.TextPos = new Point(x + textHalfWidth + 1, y + 1);
			markerViewInfo.TextRect = new Rectangle(x, y, textWidth, textHeight);

			return true;
		}

		protected SizeF GetMarkerTextSize(DrawBuffer g)
		{
			SizeF dpi = new SizeF(g.DpiX, g.DpiY);
			// Measures again only when the DPI differs from the cached one, which also happens
			// after a caption change has reset _dpi.
			if (_dpi != dpi) {
				_textSize = g.MeasureString(Caption, ThemeFont.Info);
				_dpi = dpi;
			}
			return _textSize;
		}

		public virtual void	DrawMarker(DrawBuffer drawer, GraphWrapper graph, Axis xAxis, StringFormat textFormat)
		{
			MarkerViewInfo markerViewInfo;
			if (!GetMarkerViewInfo(drawer, graph, xAxis, out markerViewInfo)) {
				return;
			}

			// With the odd cross size, each arm spans dd pixels on both sides of the center; e.g.
			// size 7 gives dd=3, so 7 pixels per line.
			int dd = CrossSize/2;
			drawer.DrawLine(ForePen.Info, markerViewInfo.MarkerPos.X - dd, markerViewInfo.MarkerPos.Y, markerViewInfo.MarkerPos.X + dd, markerViewInfo.MarkerPos.Y);
			drawer.DrawLine(ForePen.Info, markerViewInfo.MarkerPos.X, markerViewInfo.MarkerPos.Y - dd, markerViewInfo.MarkerPos.X, markerViewInfo.MarkerPos.Y + dd);

			// The box is filled, outlined, and then the caption is written over it in the fore
			// pen's color.
			drawer.FillRectangle(BackBrush.Info, markerViewInfo.TextRect);
			drawer.DrawRectangle(ForePen.Info, markerViewInfo.TextRect);

			BrushDescr brushDescr = _forePenToBrush.GetBrush(ForePen.Info);
			drawer.DrawString(Caption, ThemeFont.Info, brushDescr, markerViewInfo.TextPos.X, markerViewInfo.TextPos.Y, textFormat);
		}

		public Color BackColor
		{
			get { return this.BackBrush.Info.Color; }
			set {

				// Without a brush, one is made from the color alone.
				if (this.BackBrush == null) {
					this.BackBrush = new ThemeBrush(value);
				} else {
					if (BackBrush.Info.Color == value) return;
					var b = BackBrush.Info.Clone();
					b.Color = value;
					// A themed brush is shared, so it is replaced by a new brush with no ID
					// holding the changed clone. This leaves the theme untouched and stops the
					// marker following later theme updates. An unnamed brush is changed in place.
					if (BackBrush.ID != null) {
						BackBrush = new ThemeBrush(null, BackBrush.Name, b);
					} else {
						BackBrush.Info = b;
					}
				}
			}
		}

		public Color ForeColor
		{
			get { return this.ForePen.Info.Color; }
			set {

				// Same rules as BackColor: a themed pen is replaced by an unnamed copy, and an
				// unnamed pen is changed in place.
				if (this.ForePen == null) {
					this.ForePen = new ThemePen(value);
				} else {
					if (this.ForePen.Info.Color == value) return;
					var b = this.ForePen.Info.Clone();
					b.Color = value;
					if (ForePen.ID != null) {
						ForePen = new ThemePen(null, ForePen.Name, b);
					} else {
						ForePen.Info = b; 
					}
				}
			}
		}

		public virtual void	UpdateStyleFromTheme(Theme theme)
		{
			// Group numbers in theme IDs start at 1, so group 0 uses the suffix "1".
			string	group = (_group+1).ToString(System.Globalization.CultureInfo.InvariantCulture);

			// A null element takes the group's default. A themed element is looked up again by its
			// ID in the new theme. An unnamed element set through a color keeps its value.
			if (BackBrush == null) BackBrush = theme.FindElementByID<ThemeBrush>(GraphControlTheme.MarkerBackBrushID + group);
			else if (BackBrush.ID != null) BackBrush = theme.FindElementByID<ThemeBrush>(BackBrush.ID);

			if (ForePen == null) ForePen = theme.FindElementByID<ThemePen>(GraphControlTheme.MarkerForePenID + group);
			else if (ForePen.ID != null) ForePen = theme.FindElementByID<ThemePen>(ForePen.ID);

			if (ThemeFont == null) ThemeFont = theme.FindElementByID<ThemeFont>(GraphControlTheme.MarkerFontID + group);
			else if (ThemeFont.ID != null) ThemeFont = theme.FindElementByID<ThemeFont>(ThemeFont.ID);
		}

		private void	CopyThemeElementsReferences(Marker template)
		{
			// Themed brush and pen are shared by reference and unnamed ones are cloned; the font
			// follows the same rule.
			BackBrush	= template.BackBrush.ID != null ? template.BackBrush : (ThemeBrush) template.BackBrush.Clone();
			ForePen		= template.ForePen.ID != null	? template.ForePen	 : (ThemePen)   template.ForePen.Clone();
			ThemeFont	= template.ThemeFont.ID != null ? template.ThemeFont : (ThemeFont) template.ThemeFont.Clone();
		}

		private static int	ValidateCrossSize(int value)
		{
			// Values below 3 throw. OR-ing with 1 rounds even values up to odd, e.g. 8 becomes 9
			// and 3 stays 3.
			if (value < 3)
			{
				throw new ArgumentOutOfRangeException("value", value, "Positive odd value expected.");
			}
			return value | 1; // is odd
		}

		/// <summary>
		/// Names of the nine per-group theme elements: a font, back brush and fore pen for each of
		/// the three groups.
		/// </summary>
		internal static string[]	ThemeElements = InitThemeElements();

		static string[] InitThemeElements()
		{
			return new string[]
			{
				GraphRes.MarkerFont			+ "1",
				GraphRes.MarkerFont			+ "2",
				GraphRes.MarkerFont			+ "3",
				GraphRes.MarkerBackBrush	+ "1",
				GraphRes.MarkerBackBrush	+ "2",
				GraphRes.MarkerBackBrush	+ "3",
				GraphRes.MarkerForePen		+ "1",
				GraphRes.MarkerForePen		+ "2",
				GraphRes.MarkerForePen		+ "3",
			};
		}

		protected Marker(Marker template)	// only for descendants
		{
			if (template == null) throw new ArgumentNullException("Marker template");

			X			= template.X;
			Y			= template.Y;
			Caption		= template.Caption;	// to clear texte size cache
			Anchor		= template.Anchor;
			// The group is copied as a field because it was already clamped in the template.
			_group		= template._group;
			_crossSize	= template._crossSize;

			CopyThemeElementsReferences(template);
		}

		/// <summary>
		/// Copies through the protected copy constructor.
		/// </summary>
		public virtual object Clone()
		{
			return new Marker(this);
		}

		// *** Serialization ***

		private static readonly int TypeID = "GraphComponent.Marker".GetHashCode();

		/// <summary>
		/// Runs only the field initializers and does no theme lookup, so brush, pen and font stay
		/// null until assigned.
		/// </summary>
		protected Marker()	{ }

		public int	GetVersion()	{ return 1; }
		public int	GetTypeId()		{ return TypeID; }

		public int  GetSize()
		{
			// Must add up the same values in the same order that SerializeProperties writes.
			return Serializer.GetSize(1)							// version
				+ Serializer.GetSize(X)							// position
				+ Serializer.GetSize(Y)
				+ Serializer.GetSize(Caption)					// caption
				+ Serializer.GetSize((int) Anchor)				// how to anchor
				+ Serializer.GetSize(_crossSize)				// marker size
				+ Serializer.GetSize(_group)					// group

				// * Widget style part (together with derived classes *

				+ Serializer.GetSize(BackBrush)
				+ Serializer.GetSize(ForePen)
				+ Serializer.GetSize(ThemeFont);
		}

		public void Serialize(BinaryWriter binWriter)
		{
			Serializer.Serialize(this, binWriter);
		}

	    public virtual void	SerializeProperties(Serializer s)
		{
			// Only a serializer built for this very object is accepted.
			if (!ReferenceEquals(s.ParentObject, this))
				throw new ArgumentException("Serializer must be created from this object!", "s");

			// Know something about serialized type
			s.Write(1);	// version

			s.Write(X);
			s.Write(Y);
			s.Write(Caption);
			s.Write((int) Anchor);
			s.Write(_crossSize);

			s.Write(_group);

			// * Widget style part (together with derived classes *

			s.Write(BackBrush);
			s.Write(ForePen);
			s.Write(ThemeFont);
		}

		public void DeserializeProperties(Deserializer s)
		{
			// Know something about serialized type
			int version	= s.ReadInt32();	// version

			// Fields are read in write order. _crossSize and _group are set directly, so the
			// cross-size check and group clamping are not applied here, while Caption goes through
			// its setter and resets the size cache. A version below 1 leaves the marker unchanged.
			if (version >= 1) {
				X = s.ReadDouble();
				Y = s.ReadDouble();
				Caption = s.ReadString();
				Anchor = (AnchorXY) s.ReadInt32();
				_crossSize = s.ReadInt32();
				_group = s.ReadInt32();

				// * Widget style part (together with derived classes *

				BackBrush = s.Read<ThemeBrush>();
				ForePen = s.Read<ThemePen>();
				ThemeFont = s.Read<ThemeFont>();
			}
		}
	}
}
