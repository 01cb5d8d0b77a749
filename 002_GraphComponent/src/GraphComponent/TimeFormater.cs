using System;
using System.Globalization;
using Libraries;

namespace GraphComponent
{
	// --------------------------------------------------------
	/// <summary>
	/// Provides a formating object specifically designed for time differences.
	/// </summary>
	/// <seealso cref="ValueFormater"/>
	public class TimeFormater : ValueFormater
	{
		/// <summary>
		/// Valid range or formating options.
		/// </summary>
		public enum Type : int
		{
			/// <summary>
			/// Dynamically computes values with respect to components' limits.
			/// </summary>
			TimeSolid = 0,
			/// <summary>
			/// Formats every value using the found components ignoring others.
			/// </summary>
			TimeSplit = 1
		}

		#region Readonly Properties
		/// <summary>
		/// Gets the used formating mode of this instance.
		/// </summary>
		public Type FormatType
		{
			get
			{
				return formatType;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to show leading zeros or not.
		/// </summary>
		public bool ShowLeadingZeros
		{
			get
			{
				return showLeadingZeros;
			}
			set
			{
				showLeadingZeros = value;
			}
		}

		/// <summary>
		/// Gets or sets the complete formating string.
		/// </summary>
		public string Format
		{
			get
			{
				return _Format;
			}
			set
			{
				try
				{
					_Format = value;
					// This builds a composite format string in which placeholder 0 is seconds, 1
					// is minutes, 2 is hours and 3 is days, and it also sets the used-symbol flags
					// and the fractional index.
					_strFormat = FormatTime(_Format, ref symUsed, out symFrac);
				}
				catch (Exception)
				{
					// An invalid format falls back to printing the raw seconds through "{0}".
					_Format = "";
					_strFormat = "{0}";
					symUsed = new bool[symCount];
					symUsed[0] = true;
					symFrac = 0;
				}
			}
		}
		#endregion Readonly Properties


		/// <summary>
		/// Initializes a new instance of the <see cref="TimeFormater"/> class.
		/// </summary>
		/// <param name="format">
		/// Complete format string.
		/// </param>
		/// <param name="formatType">
		/// Time difference formating type.
		/// </param>
		/// <param name="showLeadingZeros">
		/// <c>true</c> to show leading zeros; otherwise <c>false</c>
		/// </param>
		public TimeFormater(string format, Type formatType, bool showLeadingZeros)
		{
			this.showLeadingZeros = showLeadingZeros;
			this.formatType = formatType;
			// These fields must be set before Format, because assigning Format parses the string
			// and reads them.
			Format = format;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeFormater"/> class.
		/// </summary>
		/// <param name="formatType">
		/// Time difference formating type.
		/// </param>
		/// <param name="showLeadingZeros">
		/// <c>true</c> to show leading zeros; otherwise <c>false</c>
		/// </param>
		public TimeFormater(Type formatType, bool showLeadingZeros)
			: this("Dd HH:MM:SS.SSSSS", formatType, showLeadingZeros)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeFormater"/> class.
		/// </summary>
		/// <param name="showLeadingZeros">
		/// <c>true</c> to show leading zeros; otherwise <c>false</c>
		/// </param>
		public TimeFormater(bool showLeadingZeros) :
			this("Dd HH:MM:SS.SSSSS", Type.TimeSolid, showLeadingZeros)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeFormater"/> class.
		/// </summary>
		public TimeFormater() : 
			this("Dd HH:MM:SS.SSSSS", Type.TimeSolid, false)
		{
		}

		#region Interface Support
		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <inheritdoc />
		public override string ToString()
		{
			return _Format;
		}

		/// <summary>
		/// Clones this instance and returns the clone to the caller.
		/// </summary>
		public ValueFormater Clone()
		{
			return new TimeFormater(_Format, formatType, showLeadingZeros);
		}

		//---------------------------------
		private static string FormatTime(string format, ref bool[] symUsed, out int symFrac)
		{
			string newformat = "";
			symFrac = -1;

			if (format == null) format = "";
			if (format.Length == 0) return newformat;

			// find symbol position in the given format string
			int[] b = new int[symCount];
			int[] c = new int[symCount];
			int[] d = new int[symCount];
			int[] e = new int[symCount];
			int[] g = new int[symCount];
			int symb;
            for (int i = 0; i < symCount; i++)
			{
				b[i] = c[i] = d[i] = e[i] = g[i] = -1;
				symUsed[i] = false;

				// remember the position of a valid symbol (e.g. [1]S)
				symb = format.IndexOf(TimeSymbols[i]);
				if (symb >= 0)
				{
					// A symbol right after '.' would be a fraction with no integer part.
					if (symb > 0 && format[symb-1] == '.')
					{
						throw new Exception("Invalid time format: Fractional part is " +
							"specified without integer part");
					}
					symUsed[i] = true;
					b[i] = symb;
					c[i] = 1;

					// check if it appears more than once (e.g. SS.SS and not just S.SS)
					while (++symb < format.Length && format[symb] == TimeSymbols[i])
					{
						c[i]++;
					}
					// The layout is: b = start, c = integer digit count, d = index after the '.',
					// e = fraction digit count and g = optional '#' digit count.
					if (symb < format.Length && format[symb] == '.')
					{
						// the symbol specifies a fractional part
						d[i] = symb + 1;
						e[i] = 0;

						// check if there are more symbols (e.g. S..SS.SSS and not just S.SS)
						while (++symb < format.Length && format[symb] == TimeSymbols[i])
						{
							e[i]++;
						}
						g[i] = 0;

						// check if there are additional ones (e.g. S.S#)
						while (symb < format.Length && format[symb] == '#')
						{
							g[i]++;
							symb++;
						}

						// absent of all three symbols means this one does not include fraction
						if (e[i] > 0 || g[i] > 0)
						{
							// Only one unit may carry a fraction, and that is the only one left
							// unfloored in ValueToString.
							if (symFrac >= 0)
							{
								throw new Exception("Invalid time format: More than one " +
									"fractional part is used");
							}
							symFrac = i;
						}
					} // if

					// check if there are some other unrecognised symbols after (e.g. S.SM)
					if (symb < format.Length && format.Substring(symb).IndexOf(TimeSymbols[i]) >= 0)
						throw new Exception("Invalid time format: The same symbol is used more than once");
				} // if
			} // for

			// rewrite format string with standard numeration ("S.SS" => "{0:0.00}")
			symb = 0;
			// Symbols are emitted in the order they appear in the text. For example, "HH:MM:SS.SS"
			// becomes "{2:00.}:{1:00.}:{0:00.00}".
			while (symb < format.Length)
			{
				int symc = Int32.MaxValue;
				int symn = -1;
				int i;

				// find first standard symbol
				for (i = 0; i < symCount; i++)
				{
					if (b[i] >= 0 && symc > b[i])
					{
						symc = b[i];
						symn = i;
					}
				}
				if (symc == Int32.MaxValue) break;

				// copy non-format symbols
				if (b[symn] > symb)
				{
					newformat += format.Substring(symb, b[symn] - symb);
				}

				// write a valid format string
				newformat += "{" + symn + ":";
				for (i = 0; i < c[symn]; i++)
				{
					newformat += "0";
				}
				// A '.' is always emitted, even with no fraction digits, and .NET then prints no
				// decimal point for it.
				newformat += ".";
				for (i = 0; i < e[symn]; i++)
				{
					newformat += "0";
				}
				for (i = 0; i < g[symn]; i++)
				{
					newformat += "#";
				}
				newformat += "}";

				if (e[symn] < 0 && g[symn] < 0)
				{
					symb = b[symn] + c[symn];
				}
				else
				{
					// When there is a fraction, d points just past the '.', so the scan resumes
					// after the fraction digits.
					symb = d[symn];
					if (e[symn] > 0) symb += e[symn];
					if (g[symn] > 0) symb += g[symn];
				}

				// Clearing the start index marks this symbol as done, so the next pass picks the
				// following one.
				b[symn] = -1;
			} // while

			if (symb < format.Length)
			{
				newformat += format.Substring(symb, format.Length - symb);
			}


			// done
			return newformat;
		}

		/// <summary>
		/// Converts the numeric value to its equivalent string representation. 
		/// </summary>
		/// <param name="value">
		/// Time interval in seconds to convert.
		/// </param>
		public string ValueToString(double value)
		{
			// The format is copied because leading zero groups are cut from this copy for each
			// value.
			string format = string.Copy(_strFormat);
			double[] v = new double[symCount];
			bool lastSet = false;

			// check if negative value
            string sign = "";
			// The magnitude is formatted and the sign is put back at the front. For example, -90
			// with "MM:SS" gives "-01:30".
			if (value < 0)
			{
				value = -value;
				sign = "-";
			}

			// round to the shown precision of the fractional unit so larger units carry
			int fracDigits = FracDigits();
			if (symFrac >= 0 && fracDigits >= 0)
			{
				value = Math.Round(value / TimeDividers[symFrac], fracDigits,
					MidpointRounding.AwayFromZero) * TimeDividers[symFrac];
			}

			// compute and cut parts
            for (int i = symCount - 1; i >= 0; i--)
			{
				if (!symUsed[i])
				{
					v[i] = 0;
					if (formatType == Type.TimeSplit)
					{
						// In split mode, an unused unit's share is thrown away. For example, 3700
						// s with only "MM" gives 1 minute, not 61.
						value -= Math.Floor(value / TimeDividers[i])
							* TimeDividers[i];
					}
					continue;
				}

				// parse the time difference
				v[i] = value / TimeDividers[i];

				// seconds will be floating point value
				if (i != symFrac)
				{
					// Only the fractional unit keeps its remainder, and all the others are
					// floored.
					v[i] = Math.Floor(v[i]);
				}

				// subtract the part
				value -= v[i] * TimeDividers[i];

				// store bigger than zero value if found
				if (v[i] != 0 || showLeadingZeros)
				{
					lastSet = true;
				}

				// suppress value representation if required
				if (v[i] == 0 && !showLeadingZeros && !lastSet)
				{
					int pr = i - 1;
					// A unit is cut only when a smaller used unit remains, so the last field is
					// never dropped.
					for (; pr >= 0 && !symUsed[pr]; pr--); // none
					if (pr >= 0)
					{
						// find the "left" symbols in the format string
						int start = format.IndexOf("{" + i);
						if (start >= 0)
						{
							// find the "right" delimiter
							int end = format.Substring(start + 1).IndexOf('{') + 1;
							if (start != 0 || end >= 0)
							{
								if (end > 0)
								{
									// there are symbols on both sides
									format = format.Substring(0, start)
										+ format.Substring(start + end);
								}
								else
								{
									// remove the part to the end
									format = format.Substring(0, start);
								}
							}
						}
					}
				}
			} // for

			// final construction
			return sign + String.Format(format, v[0], v[1], v[2], v[3]);
		}

		// number of digits shown after the point for the fractional unit, or -1 if none
		private int FracDigits()
		{
			int start = _strFormat.IndexOf("{" + symFrac + ":");
			if (start < 0) return -1;
			int dot = _strFormat.IndexOf('.', start);
			int end = _strFormat.IndexOf('}', start);
			if (dot < 0 || end < dot) return -1;
			return Math.Min(end - dot - 1, 15);
		}

		/// <summary>
		/// Converts a string up to a value (non normalized !). Accepts user-defined formats.
		/// </summary>
		/// <param name="str">
		/// String representation of the value.
		/// </param>
		/// <param name="dRes">
		/// On success the internal representation of the formated value.
		/// </param>
		/// <returns>
		/// <c>true</c> on success; otherwise <c>false</c>.
		/// </returns>
		public bool StringToValue(string str, out double dRes)
		{
			dRes = 0;
			// A null str throws here instead of returning false.
			str = str.Trim();

			// get sign (<sign>X)
			int sign = 1;
			if (str.StartsWith("-"))
			{
				sign = -1;
				str = str.Remove(0, 1).Trim();
			}

			// check if days format present, <DD> <HH:MM:SS.MSS>
			int sp = str.IndexOf(' ');

			int days = 0;
			bool daysset = false;
			// Text before the first space counts as days, and one trailing letter such as "3d" is
			// allowed.
			if (sp != -1  && sp > 0)
			{
				// if we have string like "a HH:MM" DaysSet = true and days would be 0
				string dDays = "";
				if (Char.IsLetter(str[sp - 1]))
				{
					// we have days and some letter designation, so let's cut it off
					if (sp > 1)
						dDays = str.Substring(0, sp - 1);
				}
				else
				{
					// we have no letter at the end, just normal value
					dDays = str.Substring(0, sp);
				}
				daysset = true;

				// if we have string like "a HH:MM" dDays is empty then and days would be 0
				if (dDays.Length > 0 && !Int32.TryParse(dDays, out days))
				{
					return false;
				}

				// iterate to next part of the string
				str = str.Substring(sp + 1);
			}


			// check if we have a fractional part, <0-1>[,.,]
			int fp = str.LastIndexOfAny(",.".ToCharArray());
			if (fp >= 0)
			{
				// we have a fraction part
				string ffp = "0." + str.Substring(fp + 1);
				double fv = 0;
				// Adding "0." in front limits the fraction to [0, 1), so a second sign or an
				// exponent that escapes that range is rejected.
				if (!Double.TryParse(ffp, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out fv)
					|| fv < 0 || fv >= 1)
				{
					return false;
				}
				str = str.Substring(0, fp);

				// add value of the fractional part
				dRes += fv;
			}


			// split by the char ":", if there are less than 4 parts, they are present in our string
			string[] parts = str.Split(":".ToCharArray());

			// process only if we have days formats (last symbol is a letter in a single word)
			if (!daysset && parts.Length == 1  && parts[0].Length > 0
				&& Char.IsLetter(parts[0][parts[0].Length - 1]))
			{
				string daystr = parts[0].Substring(0, parts[0].Length - 1);
				if (String.IsNullOrEmpty(daystr))
				{
					// example: "D" or "DD"
					days = 0;
				}
				else if (!Int32.TryParse(daystr, out days))
				{
					// example: "bD"
					return false;
				}
				parts = new string[0];

				// checkup
				if (days < 0)
				{
					return false;
				}
			}

			// At most hours, minutes and seconds may be separated by ':'.
			if (parts.Length > 3)
			{
				return false;
			}

			// add all seconds starting from the very smallest unit (seconds and on)
			for (int i = 0; i < parts.Length; i++)
			{
				if (!String.IsNullOrEmpty(parts[i]))
				{
					int sec = 0;
					if (!Int32.TryParse(parts[i], out sec))
					{
						return false;
					}

					// Multiply by appropriate amount
					if (parts.Length-i-1 == 2)
					{
						sec *= (60 * 60);
					}
					else if (parts.Length-i-1 == 1)
					{
						sec *= 60;
					}
					dRes += sec;
				}
			}


			// discover days hours minutes seconds, combine them up togther and store to the resulting structure
			dRes += (60 * 60 * 24) * (Math.Abs(days));

			// normalize by the sign
			dRes *= sign;

			// done
			return true;
		}
		#endregion

		//-------------
		private Type formatType = Type.TimeSolid;
		private bool showLeadingZeros = false;

		// internal formating string to use to format a value
		private string _Format = "";
		private string _strFormat = "{0}";

		// available formating operators
		private static char[] TimeSymbols = new char[] {'S', 'M', 'H', 'D'};
		private static double[] TimeDividers = new double[] {1, 60, 3600, 86400};
		private const int symCount = 4;

		// indices of the used time indicators in the full formating string
		private bool[] symUsed = new bool[symCount];
		// index of the fractional time difference part (i.e. seconds)
        private int symFrac = -1;
	}
}
