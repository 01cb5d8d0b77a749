namespace GraphComponent {
	using System;
	using System.Drawing;


	/// <summary>
	///	Implements the color theme element. 
	/// </summary>
	public class ThemeColor : ThemeElement, IThemeColor {

		/// <summary>
		///	The color.
		/// </summary>
		private Color _color;

		/// <summary>
		///	The brush, create on demand, may be null.
		/// </summary>
		private Brush _brush;

		/// <summary>
		///	The pen, create on demand, may be null.
		/// </summary>
		private Pen _pen;

		/// <summary>
		///	Constructor, copy constructor.
		/// </summary>
		/// <param name="template">Template object for copying (non-null).</param>
		public ThemeColor(ThemeColor template)
			: this(
			template._id,
			template._name,
			template._color) {
			// Clone other resources
			if (template._pen != null) {
				// The cloned pen keeps the template pen's settings instead of a default pen. The
				// brush and derived colours are rebuilt on demand, so the copy shares no GDI
				// object with the template.
				_pen = (Pen)template._pen.Clone();
			}
		}

		/// <summary>
		///	Constructor.
		/// </summary>
		/// <param name="id">The resource ID (non-null unique).</param>
		/// <param name="name">The display name (non-null).</param>
		/// <param name="color">The color.</param>
		public ThemeColor(string id, string name, Color color)
			: base(id, name) {

			_color = color;

			// A new colour starts unmodified. Only a later change through the Color setter raises
			// the flag.
			_modified = false;
			_disposed = false;
		}

		/// <summary>
		///	Constructor.
		/// </summary>
		/// <param name="color">The color.</param>
		public ThemeColor(Color color)
			: this(null, null, color) {
		}

		/// <summary>
		///	Derived colors indexes.
		/// </summary>
		private enum DerivedColor {

			/// <summary>
			///	Color in gray scale.
			/// </summary>
			GrayScale = 0,

			/// <summary>
			///	Semi transparent.
			/// </summary>
			Hallow,

			// Enumeration length
			MaxIndex,
		}

		/// <summary>
		///	The derived colors.
		/// </summary>
		private readonly ThemeColor[] _derivedColors = new ThemeColor[(int)DerivedColor.MaxIndex];

		/// <summary>
		///	Get or set color.
		/// </summary>
		public Color Color {

			get {
				return _color;
			}

			set {

				// No change case
				if (_color == value) {
					// Assigning an equal colour keeps the cached pen, brush and derived colours.
					return;
				}

				// Disposed check
				if (_disposed == true) {
					// After disposal the stored colour stays as it was, and no GDI objects are
					// recreated.
					return;
				}

				_color = value;
				_modified = true;

				// Update embedded resources, if created
				if (_pen != null) {
					// The pen is updated in place rather than replaced, so holders of the Pen
					// reference keep a live object that now has the new colour.
					_pen.Color = value;
				}

				// Destroy created resources				
				_DisposeBrush();

				// Derived shades were computed from the old colour. They are released here and
				// recomputed on next access.
				_DisposeDerivedColors();
			}
		}

		/// <summary>
		///	Get brush - solid fill color brush. !!!DO NOT DISPOSE IT!!!
		/// </summary>
		public Brush Brush {
			get {
				// Handle Disposed case
				if (_disposed == true) {
					// A disposed colour hands out the shared system brush, which must not be
					// disposed either.
					return SystemBrushes.ControlText;
				}

				// Load on demand
				if (_brush == null) {
					// Created lazily and owned by this instance. It is released by Dispose or by a
					// colour change.
					_brush = new SolidBrush(_color);
				}

				return _brush;
			}
		}

		/// <summary>
		///	Get pen of color. !!!DO NOT DISPOSE IT!!!
		/// </summary>
		public Pen Pen {
			get {
				// Handle Disposed case
				if (_disposed == true) {
					return SystemPens.ControlText;
				}

				// Load on demand
				if (_pen == null) {
					_pen = new Pen(_color);
				}

				return _pen;
			}
		}

		/// <summary>
		///	Convert to string (for debug purpose).
		/// </summary>
		/// <returns>Debug string.</returns>
		public override string ToString() {
			return string.Format("{0} ({1})", _id, _color);
		}

		/// <summary>
		///	Get color in gray scale (look Wikipedia "Grayscale", "Luminance"). !!!DO NOT DISPOSE IT!!!
		/// </summary>
		public IThemeColor ColorGrayScale {
			get {
				// Create on demand
				if (_derivedColors[(int)DerivedColor.GrayScale] == null) {

					// Calc luminance
					double gamma = 2.2;
					// Each channel is linearised with gamma 2.2, weighted 0.21/0.72/0.07 (sum
					// 1.0), then gamma is re-applied, so the result stays within 0..255. Alpha is
					// kept. Example: pure red gives 255 * 0.21^(1/2.2) ≈ 125; white gives 255.
					double g0 = 0.21 * Math.Pow(_color.R / 255.0, gamma);
					double g1 = 0.72 * Math.Pow(_color.G / 255.0, gamma);
					double g2 = 0.07 * Math.Pow(_color.B / 255.0, gamma);
					int luminance = (int)Math.Round(255 * Math.Pow(g0 + g1 + g2, 1.0 / gamma));
					System.Diagnostics.Debug.Assert((luminance >= 0) && (luminance <= 255));

					// Create gray scale color
					Color gscale = Color.FromArgb((int)_color.A, luminance, luminance, luminance);

					// Create resource
					ThemeColor derived = new ThemeColor(gscale);
					// Cached until the colour changes or this instance is disposed, and owned by
					// this instance.
					_derivedColors[(int)DerivedColor.GrayScale] = derived;
				}

				return _derivedColors[(int)DerivedColor.GrayScale];
			}
		}

		/// <summary>
		///	Get color, semi transparent.
		/// </summary>
		public IThemeColor ColorHallow {
			get {
				// Create on demand
				if (_derivedColors[(int)DerivedColor.Hallow] == null) {

					// Create new color, semi transparent
					Color cHallow = Color.FromArgb(Math.Max((int)1, (int)_color.A / 2), _color);

					// Create resource
					ThemeColor derived = new ThemeColor(cHallow);
					// The translucent shade halves the alpha but never goes below 1. Example:
					// alpha 255 gives 127; alpha 0 or 1 gives 1.
					_derivedColors[(int)DerivedColor.Hallow] = derived;
				}

				return _derivedColors[(int)DerivedColor.Hallow];
			}
		}

		/// <summary>
		///	Make a copy of self.
		/// </summary>
		/// <returns>A copy.</returns>
		public override ThemeElement Clone() {
			ThemeColor copy = new ThemeColor(this);
			return copy;
		}

		/// <summary>
		///	Copy propertis from source element (src != null 
		///	and src.typeid == this.typeid).
		/// </summary>
		/// <param name="src">Source for copy.</param>
		public override void CopyFrom(ThemeElement src) {

			// Recognize our element
			ThemeColor obj = src as ThemeColor;

			// Handle error and exit
			if (obj == null) {
				// A null source also ends here, since the cast yields null. A matching source is
				// copied through the Color setter, so the cached pen is updated and Modified is
				// set only on a real change.
				throw new ArgumentException("Not allowed type for src", "src");
			}

			// Overwrite self
			this.Color = obj.Color;
		}

		/// <summary>
		///	Relase embedded resources if any.
		/// </summary>
		public override void Dispose() {
			// Each helper nulls its field after releasing it, so a second Dispose releases nothing
			// more.
			base.Dispose();
			_DisposePen();
			_DisposeBrush();
			_DisposeDerivedColors();
		}

		/// <summary>
		///	Release pen.
		/// </summary>
		private void _DisposePen() {
			if (_pen != null) {
				_pen.Dispose();
			}
			_pen = null;
		}

		/// <summary>
		///	Release brush.
		/// </summary>
		private void _DisposeBrush() {
			if (_brush != null) {
				_brush.Dispose();
			}
			_brush = null;
		}

		/// <summary>
		///	Release derived colors.
		/// </summary>
		private void _DisposeDerivedColors() {
			for (int i = 0; i < (int)DerivedColor.MaxIndex; ++i) {
				if (_derivedColors[i] != null) {
					_derivedColors[i].Dispose();
					_derivedColors[i] = null;
				}
			}
		}

		/// <summary>
		///	Protected constructor (for derived classes).
		/// </summary>
		protected ThemeColor()
			: base() {
		}

		/// <summary>
		///	Get current version of this class. Must be great than 0.
		/// </summary>
		public override int GetVersion() {
			return Version;
		}

		/// <summary>
		///	Get type ID of this resource type. Must be unique RTTI.
		/// </summary>
		public override int GetTypeId() {
			return TypeID;
		}

		/// <summary>
		///	Get the size in bytes of serialized resource (its properties).
		/// </summary>		
		public override int GetSize() {
			// Must add up exactly what SerializeProperties writes: base data, then the version,
			// then the colour.
			return base.GetSize()
				+ Serializer.GetSize(Version)
				+ Serializer.GetSize(_color);
		}

		/// <summary>
		///	Serialize properties.
		/// </summary>
		/// <param name="s">A serializer stream.</param>
		public override void SerializeProperties(Serializer s) {
			base.SerializeProperties(s);
			// The version goes first so a reader knows which fields follow.
			s.Write(Version);
			s.Write(_color);
		}

		/// <summary>
		///	Deserialize properties.
		/// </summary>
		/// <param name="s">A serializer stream.</param>
		public override void DeserializeProperties(Deserializer s) {
			base.DeserializeProperties(s);
			// Data written with a version below 1 leaves the colour unchanged.
			int ver = s.ReadInt32();

			// Since Ver #1
			if (ver >= 1) {
				// Goes through the setter, so a differing colour marks the element modified, and a
				// disposed element ignores it.
				this.Color = s.ReadColor();
			}
		}

		/// <summary>
		///	De/serializer version number.
		/// </summary>
		private const int Version = 1;

		/// <summary>
		///	Type ID of serializable class.
		/// </summary>
		private static readonly int TypeID = "GraphComponent.ThemeColor".GetHashCode();
	}
}
