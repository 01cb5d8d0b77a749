/*
 * Appends a fixed unit suffix to numbers formatted by the base class and removes it again before
 * parsing; whitespace is ignored in both the suffix and the input.
 */
using System.Linq;

namespace Generators.Controls.Value
{
    public class ValueWithSuffixFormatProvider : DecimalValueFormatProvider
    {
        private readonly string _suffix;

        /// <param name="suffix">приставка. пишется после числа, например для 5 КГц = "Гц"</param>
        public ValueWithSuffixFormatProvider(string suffix, string format = "G5") : base(format)
        {
            // Whitespace is removed here just as in ValueFromString, so a suffix given as " Гц"
            // still matches input text.
            _suffix = RemoveWhitespace(suffix);
        }

        public string Suffix
        {
            get { return _suffix; }
        }

        public override string ValueToString(double value)
        {
            return base.ValueToString(value) + _suffix;
        }

        public override double ValueFromString(string text)
        {
            text = RemoveWhitespace(text);

            // A missing suffix is accepted and the text is parsed as it is.
            if (text.EndsWith(_suffix))
                text = text.Substring(0, text.Length - _suffix.Length);
            return base.ValueFromString(text);
        }

        protected static string RemoveWhitespace(string input)
        {
            return new string(input.ToCharArray()
                .Where(c => !char.IsWhiteSpace(c))
                .ToArray());
        }
    }
}
