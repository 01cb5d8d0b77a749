using System;
using System.Globalization;
using Libraries;

namespace GraphComponent
{
	/// <summary>
	/// Provides methods to convert a value of double type to and from a relative UTC time
	/// (with a base time of reference).
	/// </summary>
	public class UTCTimeFormater : ValueFormater
	{
		private DateTime _baseTime;

		#region Interface Support
		/// <summary>
		/// Converts the numeric value from double precision floating point representation
		/// of seconds passed after XXXX:XX:XX 00:00:00.0000000 to a string representation 
		/// of an UTC time.
		/// This method uses <c>DateTime.ToString()</c> internally to perform the formating
		/// with a modification of fractional part, which is being trimmed to 7 symbols,
		/// getting the time precision up to 100 nanoseconds. Fractional part is always present
		/// even if it's filled with zeros (but not shortened).
		/// </summary>
		/// <param name="value">Time value to convert.</param>
		/// <returns></returns>
		public string ValueToString(double value)
		{
			DateTime time = _baseTime.AddSeconds(value);
			// The ticks are the remainder within one second. The ticks of 1.5 s past base are
			// 5000000, which is printed as "5000000".
			long ticks = time.Ticks%10000000;
			// DateTime's default string uses the current culture and shows no sub-second part, so
			// the seven-digit fraction is added by hand.
			return time + "." + ticks.ToString("D7");
		}

		/// <summary>
		/// Clones this instance.
		/// </summary>
		public ValueFormater Clone()
		{
			return new UTCTimeFormater(_baseTime);
		}

		/// <summary>
		/// Converts a string representation of time to an UTC time.
		/// </summary>
		/// <param name="str">
		/// String representation of time.
		/// </param>
		/// <param name="dRes">
		/// UTC time as a number of seconds passed after base time specified
		/// in a constructor.
		/// </param>
		/// <returns>
		/// <c>true</c> if the <paramref name="str"/> parameter was converted successfully;
		/// otherwise <c>false</c>.
		/// </returns>
		public bool StringToValue(string str, out double dRes)
		{
			dRes = 0;

			// Check if we have the UTC time fractions in the time string
			double frac = 0;
			// The fraction is taken only when the last separator is '.' or ','. A ':' there means
			// the string ends in a time field, not a fraction.
			int fracpos = str.LastIndexOfAny(",.:".ToCharArray());
			if (fracpos >= 0 && (str[fracpos] == '.' || str[fracpos] == ','))
			{
				if (Double.TryParse("0." + str.Substring(fracpos + 1), NumberStyles.Float,
				                    NumberFormatInfo.InvariantInfo, out frac))
				{
					// The fraction is cut off before the date is parsed, so that DateTime.TryParse
					// sees whole seconds only.
					str = str.Remove(fracpos);
				}
			}
			
			// Convert formated
			DateTime fulltime;
			// The parse uses the current culture and leaves the Kind unspecified, so no UTC
			// conversion is done here.
			if (!DateTime.TryParse(str, out fulltime))
			{
				return false;
			}
			// A DateTime tick is 100 ns, so a fraction of 0.5 becomes 5000000 ticks.
			fulltime = fulltime.AddTicks((long) (frac*10000000)); // (nanoseconds - 7 digits after the zero)
			
			// Time in seconds
			TimeSpan diff = fulltime - _baseTime;
			// The result is seconds relative to the base time, and it is negative for times before
			// the base.
			dRes = diff.TotalSeconds;
			return true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UTCTimeFormater"/> class.
		/// </summary>
		/// <param name="baseTime">
		/// The base time of reference.
		/// </param>
		public UTCTimeFormater(DateTime baseTime)
		{
			_baseTime = baseTime;
		}
		#endregion
	}
}
