namespace GraphComponent {
	using System;
	using System.Drawing;

	/// <summary>
	///	Represents a rectangle of double coordinates.
	/// </summary>
	public class RectD {

		/// <summary>
		///	The left edge X value.
		/// </summary>
		private double _left = 0;

		/// <summary>
		///	The right edge X value.
		/// </summary>
		private double _right = 0;

		/// <summary>
		///	The top edge Y value.
		/// </summary>
		private double _top = 0;

		/// <summary>
		///	The bottom edge Y value.
		/// </summary>
		private double _bottom = 0;

		/// <summary>
		///	Create an empty rectangle with all zero edge values.
		/// </summary>
		public RectD() {
		}

		/// <summary>
		///	Copy constructor.
		/// </summary>
		/// <param name="sample">The original - non-null.</param>
		public RectD(RectD sample) {
			_left = sample._left;
			_right = sample._right;
			_top = sample._top;
			_bottom = sample._bottom;
		}

		/// <summary>
		///	Create a rectangle with given edge values.
		/// </summary>
		/// <param name="left">Left edge X value.</param>
		/// <param name="right">Right edge X value.</param>
		/// <param name="bottom">Bottom edge Y value.</param>
		/// <param name="top">Top edge Y value.</param>
		public RectD(double left, double right, double bottom, double top) {
			// Edges are normalised so left <= right and bottom <= top whatever the argument order.
			// Note the order is left, right, bottom, top. Example: (5, 1, 8, 2) gives L=1, R=5,
			// B=2, T=8.
			_left = Math.Min(left, right);
			_right = Math.Max(left, right);
			_top = Math.Max(top, bottom);
			_bottom = Math.Min(top, bottom);
		}

		/// <summary>
		///	Get or set left edge X value.
		/// </summary>
		public double Left {
			get {
				return _left;
			}
			set {
				// The setters do not normalise, so Width and Height can become negative after
				// direct edge assignment.
				_left = value;
			}
		}

		/// <summary>
		///	Get or set right edge X value.
		/// </summary>
		public double Right {
			get {
				return _right;
			}
			set {
				_right = value;
			}
		}

		/// <summary>
		///	Get or set bottom edge Y value.
		/// </summary>
		public double Bottom {
			get {
				return _bottom;
			}
			set {
				_bottom = value;
			}
		}

		/// <summary>
		///	Get or set top edge Y value.
		/// </summary>
		public double Top {
			get {
				return _top;
			}
			set {
				_top = value;
			}
		}

		/// <summary>
		///	Get width of rectangle which is the right edge value minus left edge value.
		/// </summary>
		public double Width {
			get {
				// Negative when the edges have been set crossed. IsEmpty does not treat that as
				// empty.
				return _right - _left;
			}
		}

		/// <summary>
		///	Get height of rectangle which is the top edge valeu minus bottom edge value.
		/// </summary>
		public double Height {
			get {
				return _top - _bottom;
			}
		}

		/// <summary>
		///	If the given rectangle lie outside this rect, 
		///	this rect expanded to contain the given one.
		/// </summary>
		/// <param name="rect">The rect to check if it lie outside.</param>
		/// <returns>Self with applied changes.</returns>
		public RectD Union(RectD rect) {

			// Argument check
			if (rect == null) {
				// A null rect leaves this one unchanged.
				return this;
			}

			// Update self
			_left = Check.GetMin(_left, rect._left);
			// Starting from a default RectD, its all-zero edges take part in the union too.
			_right = Check.GetMax(_right, rect._right);
			_bottom = Check.GetMin(_bottom, rect._bottom);
			_top = Check.GetMax(_top, rect._top);

			return this;
		}

		/// <summary>
		///	If the given point lie outside this rect, 
		///	this rect expanded to contain the given one.
		/// </summary>
		/// <param name="point">The point to check if it lie outside.</param>
		/// <returns>Self with applied changes.</returns>
		public RectD Union(PointD point) {

			// Update self if contains the point
			_left = Check.GetMin(_left, point.X);
			_right = Check.GetMax(_right, point.X);
			_bottom = Check.GetMin(_bottom, point.Y);
			_top = Check.GetMax(_top, point.Y);

			return this;
		}

		/// <summary>
		///	Move this rect by given delta values.
		/// </summary>
		/// <param name="dX">Horizontal delta value.</param>
		/// <param name="dY">Vertical delta value.</param>
		public void Move(double dX, double dY) {
			// Width and height are unchanged.
			_left += dX;
			_right += dX;

			_bottom += dY;
			_top += dY;
		}

		/// <summary>
		///	Increase the size of this rect, by decreasing left 
		///	and bottom edges and increasing right and top edges 
		///	by the given delta values.
		/// </summary>
		/// <param name="dX">Horizontal delta value.</param>
		/// <param name="dY">Vertical delta value.</param>
		public void Inflate(double dX, double dY) {
			// Negative deltas shrink the rect. Past half the size the edges cross, e.g. width 4
			// with dX -3 gives width -2.
			_left -= dX;
			_right += dX;

			_top += dY;
			_bottom -= dY;
		}

		/// <summary>
		///	Multiply this rect by given factor values.
		/// </summary>
		/// <param name="multX">Horizontal factor.</param>
		/// <param name="multY">Vertical factor.</param>
		public void Mult(double multX, double multY) {
			// Scales about the origin, not the centre. Example: [2, 4] times 3 gives [6, 12]. A
			// negative factor swaps the edge order.
			_left *= multX;
			_right *= multX;
			_bottom *= multY;
			_top *= multY;
		}

		/// <summary>
		///	Increase size of this rect twice (center is not moved).
		/// </summary>
		/// <param name="zoomX">Horizontal zoom factor.</param>
		/// <param name="zoomY">Vertical zoom factor.</param>
		public void Zoom(double zoomX, double zoomY) {
			// Each edge moves out by (zoom - 1) * size, so the new size is (2 * zoom - 1) times
			// the old one, centre fixed. Example: width 10, zoomX 2 gives width 30. Zoom 1 changes
			// nothing; zoom 0.5 gives width 0.
			double pX = (zoomX - 1.0) * Width;
			double pY = (zoomY - 1.0) * Height;
			_left -= pX;
			_right += pX;
			_bottom -= pY;
			_top += pY;
		}

		/// <summary>
		///	Equality test for two rectangles.
		/// </summary>
		/// <param name="r1">First rectangle.</param>
		/// <param name="r2">Second rectangle.</param>
		/// <returns>True if equal, false otherwize.</returns>
		public static bool Equal(RectD r1, RectD r2) {

			// Check null references
			if ((r1 == null) || (r2 == null)) {
				// Null never equals anything, not even another null.
				return false;
			}

			// Reference check
			if (r1 == r2) {
				// Checked first so a rect with NaN edges still equals itself, because NaN compares
				// unequal to NaN.
				return true;
			}

			// Use double type equality
			if ((r1.Bottom != r2.Bottom) || (r1.Right != r2.Right) || (r1.Left != r2.Left) || (r1.Top != r2.Top)) {
				// Exact double comparison with no tolerance.
				return false;
			}

			return true;
		}

		/// <summary>
		///	Equality test for two rectangles.
		/// </summary>
		/// <param name="obj">Another object.</param>
		/// <returns>True if equal, false otherwize.</returns>
		public override bool Equals(object obj) {
			return Equal(this, obj as RectD);
		}

		/// <summary>
		///	Get auto gererated hash code.
		/// </summary>
		public override int GetHashCode() {
			return base.GetHashCode();
		}

		/// <summary>
		///	String representation of rectangle (for debug only), including all fields.
		/// </summary>
		/// <returns>Non-empty string.</returns>
		public override string ToString() {
			return string.Format("L={0};R={1};B={2};T={3}", _left, _right, _bottom, _top);
		}

		/// <summary>
		///	Check if the rectangle is 'empty' or 'Rect.Empty' equivalent - all NaNs or all zeroes.
		/// </summary>
		/// <param name="rect">Rectangle to check.</param>
		/// <returns>True if empty.</returns>
		public static bool IsEmpty(RectD rect) {

			// Reference
			if (rect == null) {
				return true;
			}

			// A NaN edge, zero width or zero height counts as empty, so a default all-zero RectD
			// and any line-shaped rect are empty.
			if (Double.IsNaN(rect.Top)
				|| Double.IsNaN(rect.Bottom)
				|| Double.IsNaN(rect.Left)
				|| Double.IsNaN(rect.Right)
				|| (rect.Top == rect.Bottom)
				|| (rect.Left == rect.Right)
				) {
				return true;
			}

			return false;
		}
	}
}
