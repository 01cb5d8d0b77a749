/*
 * Plain editable description of a graph with name, units, color, line style and points; Precision
 * is turned into a decimal count and a number format string.
 */
using System;
using System.Drawing;
using Libraries;

namespace GraphComponent
{
	public class SimpleEditableGraph : IComparable<SimpleEditableGraph>
	{
		public bool		Enabled				= false;
		public string	Group				= "";
		public string	Name				= "";
		public string	Units				= "";
		public string	SortKey				= "";
		public double	Precision			= 0.0001;
		public string	ValueFormat
		{
			get
			{
				if (PrecisionDecimals < 0) return "g7";
				// E.g. 4 decimals pads "0." to "0.0000"; 0 decimals leaves "0.".
				return "0." . PadRight ("0.".Length + PrecisionDecimals, '0');
			}
		}
		public int		PrecisionDecimals
		{
			get
			{
				// Precision below 1e-15 gives -1, which ValueFormat turns into "g7".
				if (Precision < 1.0e-15)
					return -1;
				
				// The log is rounded to five places so tiny float errors cannot shift the floor;
				// e.g. 0.0001 gives log -4, floor -4, so 4 decimals. The result is clamped to
				// 0..15.
				return Math.Min (Math.Max ((int) -Math.Floor (Math.Round (Math.Log10 (Precision), 5)), 0), 15);
			}
		}
		public LineStyle	LineStyle			= LineStyle.Linear;
		public Color		GraphColor			= Color.Blue;
		public PointD[]		Points;

		public string AxisName
		{
			get
			{
				string name = "Unnamed";
				if (!String.IsNullOrEmpty (Name)) name = Name;
				if (!String.IsNullOrEmpty (Units)) return name + ", " + Units;
				return name;
			}
		}

		public int CompareTo(SimpleEditableGraph other)
		{
			return String.Compare(SortKey, other.SortKey);
		}
	}
}
