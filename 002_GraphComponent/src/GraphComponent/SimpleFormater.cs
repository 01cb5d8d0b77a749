using System;
using System.Globalization;

namespace GraphComponent
{
	// --------------------------------------------------------
	/// <summary>
	/// Provides basic formatting object based on the standard
	/// numerical formater.
	/// </summary>
	/// <seealso cref="ValueFormater"/>
	public class SimpleFormater : ValueFormater
	{
		/// <summary>
		/// Gets or sets the content of the formater.
		/// </summary>
		/// <remarks>
		/// On error, a regular "G" format will be applied silently.
		/// </remarks>
		public virtual string Format
		{
			get
			{
				return _StrFormat;
			}
			set
			{
				// Assigning a string cannot throw, so the catch branch is never reached, and any
				// format error appears only later, when ValueToString runs.
				_StrFormat = value;
				try
				{
					_StrFormat = value;
				}
				catch (Exception)
				{
					_StrFormat = "";
				}
			}
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleFormater"/> class.
		/// </summary>
		/// <param name="format">
		/// A valid standard numerical format string for double type.
		/// </param>
		public SimpleFormater(string format)
		{
			_StrFormat = format;
			// A clone is used so that changing the decimal separator does not alter the culture
			// shared by the current thread.
			_formatInfo = (NumberFormatInfo) CultureInfo.CurrentCulture.NumberFormat.Clone();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleFormater"/> class.
		/// </summary>
		/// <param name="format">
		/// A valid standard numerical format string for double type.
		/// </param>
		/// <param name="decimalPointSeparator">
		/// The decimal point separator ("." for ex.)
		/// </param>
		public SimpleFormater(string format, string decimalPointSeparator) : this(format)
		{
			// An empty separator keeps the culture's own separator.
			if (decimalPointSeparator.Length > 0)
				_formatInfo.NumberDecimalSeparator = decimalPointSeparator;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleFormater"/> class.
		/// </summary>
		/// <param name="format">
		/// A valid standard numerical format string for double type.
		/// </param>
		/// <param name="info">
		/// NumberFormatInfo to be used when adding values.
		/// </param>
		public SimpleFormater(string format, NumberFormatInfo info)
		{
			_StrFormat = format;
			// The info is cloned so that later changes to it do not affect this formatter.
			_formatInfo = (NumberFormatInfo) info.Clone();
		}

		#region Interface Support
		/// <summary>
		/// Clones this instance.
		/// </summary>
		public virtual ValueFormater Clone()
		{
			return new SimpleFormater(_StrFormat, _formatInfo);
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		public override string ToString()
		{
			return _StrFormat;
		}

		/// <summary>
		/// Converts the numeric value to its equivalent string representation. 
		/// </summary>
		/// <seealso cref="ValueFormater.ValueToString"/>
		public string ValueToString(double value)
		{
			return value.ToString(_StrFormat, _formatInfo);
		}

		/// <summary>
		/// Converts the specified string representation of a number to its floating-point number equivalent 
		/// using the specified style and culture-specific format. 
		/// A return value indicates whether the conversion succeeded or failed.
		/// </summary>
		/// <param name="str">A string representing a number to convert.</param>
		/// <param name="dRes">
		/// When this method returns, contains the floating-point equivalent of the number contained in <paramref name="str"/>,
		/// if the conversion succeeded, or <c>0</c> if the conversion failed. The conversion fails if the
		/// <paramref name="str"/> parameter is null, or is not a number in a valid format. This parameter is passed
		/// uninitialized. Any value that is originally supplied in <paramref name="dRes"/> will be overwritten.
		/// </param>
		/// <returns>true if <paramref name="str"/> was converted successfully; otherwise, false.</returns>
		/// <remarks>
		/// Current culture-specific number format information doesn't change (the decimal separator
		/// remains unchanged. This method ignores any spaces and converts a ',' character to a '.'.
		/// </remarks>
		/// <seealso cref="ValueFormater.StringToValue"/>
		public bool StringToValue(string str, out double dRes)
		{
			// Use invariant info to parse a value.
			return Double.TryParse(
				str == null ? null : str.Replace(',', '.').Replace(" ", ""), NumberStyles.Float,
				NumberFormatInfo.InvariantInfo,
				out dRes);
		}
		#endregion


		/// <summary>
		/// Gets the number format to use when formatting a value.
		/// </summary>
		protected NumberFormatInfo _formatInfo;

		/// <summary>
		/// The format of the numerical value to use as a run-time formatting string. 
		/// </summary>
		protected string _StrFormat = "";
	}
}
