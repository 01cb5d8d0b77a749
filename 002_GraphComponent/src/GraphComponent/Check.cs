using System;

#pragma warning disable 649, 169, 414

// !!! Be very careful when modifying this file!
// This is part of an internal implementation and is used
// by the other files directly.

namespace GraphComponent
{
	/// <summary>
	/// An internal helper class.
	/// </summary>
	/// <remarks>This class is a subject to change. </remarks>
	class Check
	{
		/// <summary>
		/// An internal helper method. Not for general use.
		/// </summary>
		public static bool Valid(double value)
		{
			return !(double.IsNaN(value) || double.IsInfinity(value));
		}

		/// <summary>
		/// An internal helper method. Not for general use.
		/// </summary>
		public static bool Valid(float value)
		{
			return !(float.IsNaN(value) || float.IsInfinity(value));
		}

		/// <summary>
		/// An internal helper method. Not for general use.
		/// </summary>
		public static double GetMax(double d1, double d2)
		{
			// A NaN or infinite argument is ignored in favor of the other one. If both are
			// invalid, d2 is returned, and it may itself be NaN.
			if (double.IsNaN(d1) || double.IsInfinity(d1))
			{
				return d2;
			}
			if (double.IsNaN(d2) || double.IsInfinity(d2))
			{
				return d1;
			}
			return Math.Max(d1, d2);
		}

		/// <summary>
		/// An internal helper method. Not for general use.
		/// </summary>
		public static double GetMin(double d1, double d2)
		{
			// This applies the same rule as GetMax: the invalid side is dropped, and d2 is
			// returned when both are invalid.
			if (double.IsNaN(d1) || double.IsInfinity(d1))
			{
		        return d2;
			}
		    if (double.IsNaN(d2) || double.IsInfinity(d2))
			{
				return d1;
			}
		    return Math.Min(d1, d2);
		}
	}
}
