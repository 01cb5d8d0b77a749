/*
 * Formats numbers with a .NET format string and a private copy of number-format settings. By
 * default these are the current culture's settings, with an optional decimal separator. Parsing
 * ignores them.
 */
using System;
using System.Globalization;

namespace Libraries
{
	public class SimpleFormater : ValueFormater
	{
		protected string _format = "";

		protected NumberFormatInfo _formatInfo;

		public virtual string Format
		{
			get { return _format; }
			set
			{
				_format = value;
				try {
					_format = value;
				} catch (Exception) {
					_format = "";
				}
			}
		}

		public SimpleFormater(string format)
		{
			_format = format ?? "";
			_formatInfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
		}

		public SimpleFormater(string format, string decimalPointSeparator) : this(format)
		{
			if (!string.IsNullOrEmpty(decimalPointSeparator)) {
				_formatInfo.NumberDecimalSeparator = decimalPointSeparator;
			}
		}

		public SimpleFormater(string format, NumberFormatInfo info)
		{
			_format = format;
			_formatInfo = (NumberFormatInfo) info.Clone();
		}

		public virtual ValueFormater Clone()
		{
			return new SimpleFormater(_format, _formatInfo);
		}

		public override string ToString()
		{
			return _format;
		}

		public string ValueToString(double value)
		{
			return value.ToString(_format, _formatInfo);
		}

		public bool StringToValue(string str, out double dRes)
		{
			// Commas become points and spaces are dropped before an invariant parse, so "1 234,5"
			// gives 1234.5, while "1,234.5" fails.
			return double.TryParse(str.Replace(',', '.').Replace(" ", ""), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dRes);
		}
	}
}
