/*
 * Formats numbers with an SI prefix and a fixed decimal width, both chosen once from the larger
 * magnitude of the given range. Prefixes are Russian or English depending on the UI culture.
 * ValueToString prints a sign or a space, the scaled absolute value, then the prefix and units.
 * Parsing always fails.
 */
using System;
using System.Threading;

namespace Libraries
{
	public class FixedPointFormater : ValueFormater
	{
		public FixedPointFormater(double minValue, double maxValue, string units)
		{
			double bound = System.Math.Max(System.Math.Abs(minValue), System.Math.Abs(maxValue));
			string lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

			string[] prefixes = new string[_limits.Length];
			if (lang == "ru") {
				for (int i = 0; i < _prefixesRu.Length; i++) prefixes[i] = _prefixesRu[i];
			} else {
				for (int i = 0; i < _prefixesEn.Length; i++) prefixes[i] = _prefixesEn[i];
			}

			// Takes the first limit the bound stays below: for the range -0.5..2 the bound is 2,
			// giving no prefix, mult 1 and format "0.0000"; for 0..0.05 the bound is 0.05, giving
			// "m", mult 1000, scaled bound 50 and format "00.000".
			for (int i = 0; i < _limits.Length; i++) {
				if (!(bound >= _limits[i])) {
					_prefix = prefixes[i];
					_mult = _mults[i];
					bound *= _mult;
					break;
				}
			}

			if (bound < 10) {
				_format = "0.0000";
			} else if (bound < 100) {
				_format = "00.000";
			} else {
				_format = "000.00";
			}
			_units = units;
		}

		private static readonly double[] _limits = {1e-9, 1e-6, 0.001, 1, 1000, 1e6, 1e9, 1e+12, Double.PositiveInfinity};
		private static readonly double[] _mults = {1e+12, 1e+9, 1e+6, 1000, 1, 0.001, 1e-6, 1e-9, 1e-12};
		private static readonly string[] _prefixesRu = {"п", "н", "мк", "м", "", "к", "М", "Г", "Т"};
		private static readonly string[] _prefixesEn = {"p", "n", "μ", "m", "", "k", "M", "G", "T"};

		private FixedPointFormater()
		{
		}

		private string _format;
		private double _mult;
		private string _prefix;
		private string _units;

		public string ValueToString(double value)
		{
			bool isNegative = value < 0;
			if (isNegative) value = -value;
			value *= _mult;
			// Any scaled magnitude of 999.9 or more prints as 999.99, so the text never grows to
			// four integer digits.
			return (isNegative ? "-" : " ") + (value >= 999.9 ? "999.99" : value.ToString(_format)) + " " + _prefix + _units;
		}

		public ValueFormater Clone()
		{
			return new FixedPointFormater
			{
				_format = _format,
				_mult = _mult,
				_prefix = _prefix,
				_units = _units
			};
		}

		public bool StringToValue(string str, out double dRes)
		{
			dRes = double.NaN;
			return false;
		}
	}
}
