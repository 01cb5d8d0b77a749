/*
 * Formats doubles with a .NET numeric format string, "G5" by default, in the invariant culture,
 * and parses text back the same way.
 */
using System.Globalization;

namespace Generators.Controls.Value
{
    public class DecimalValueFormatProvider : IValueFormatProvider
    {
        public const string DefaultFormat = "G5";
        protected readonly string Format;

        public DecimalValueFormatProvider(string format = DefaultFormat) { Format = format; }

        public virtual string ValueToString(double value)
        {
            return value.ToString(Format, CultureInfo.InvariantCulture);
        }

        public virtual double ValueFromString(string text)
        {
            // A comma is treated as the decimal separator, so "1,5" parses to 1.5 just as "1.5"
            // does.
            text = text.Replace(',', '.');
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
