/*
 * Describe X-axis labels as horizontal spans: one in unit doubles, one in whole pixels with a
 * theme color whose brush and pen it passes through. Both constructors swap the edges if needed so
 * left never exceeds right, and CompareTo orders only disjoint spans, returning 0 for any overlap.
 */
namespace GraphComponent {
	using System;
	using System.Drawing;


	public class XAxisLabel : IComparable<XAxisLabel> {

		string caption;
		double x_left;
		double x_right;

		public string Caption {
			get {
				return caption;
			}
			set {
				caption = value;
			}
		}
		public double X_left {
			get {
				return x_left;
			}
			set {
				x_left = value;
			}
		}
		public double X_right {
			get {
				return x_right;
			}
			set {
				x_right = value;
			}
		}

		public XAxisLabel(string caption, double x_left, double x_right) {
			this.caption = caption;
			this.x_left = Math.Min(x_left, x_right);
			this.x_right = Math.Max(x_left, x_right);
		}

		/// <summary>
		/// Shared edges count as disjoint: [0,5] against [5,8] gives -1 here, but 0 in the pixel
		/// version.
		/// </summary>
		public int CompareTo(XAxisLabel other) {
			if (x_left >= other.X_right) return 1;
			if (x_right <= other.X_left) return -1;
			return 0; 
		}
	}

	public class XAxisLabelPixelated: IComparable<XAxisLabelPixelated>
	{
		public string Caption;
		public int X_left;
		public int X_right;
		public IThemeColor ThemeColor;

		public Brush Brush {
			get { return this.ThemeColor.Brush; }
		}
		public Pen Pen {
			get { return this.ThemeColor.Pen; }
		}

		public XAxisLabelPixelated(string caption, int x_left, int x_right, IThemeColor color) {
			this.Caption = caption;
			this.X_left = Math.Min(x_left, x_right);
			this.X_right= Math.Max(x_left, x_right);
			this.ThemeColor = color;
		}

		public int CompareTo(XAxisLabelPixelated other)
		{
			if (X_left > other.X_right) return 1;
			if (X_right < other.X_left) return -1;
			return 0;
		}
	}
}
