/*
 * Formats numbers with an SI prefix before the unit suffix and parses such text back.
 * ValueToString scales by the prefix just before the first one that exceeds the value.
 * ValueFromString strips the suffix, finds the longest prefix at the end and multiplies by its
 * factor. Latin prefix letters are accepted when parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Generators.Controls.Value
{
    public class ValueWithSiSuffixFormatProvider : ValueWithSuffixFormatProvider
    {
        // см. приставка http://ru.wikipedia.org/wiki/%D0%94%D0%B5%D1%81%D1%8F%D1%82%D0%B8%D1%87%D0%BD%D1%8B%D0%B5_%D0%BF%D1%80%D0%B8%D1%81%D1%82%D0%B0%D0%B2%D0%BA%D0%B8_%D0%A1%D0%98
        // Приставки должны быть ПО ВОЗРАСТАНИЮ!
        private readonly KeyValuePair<string, double>[] _prefixes = new[]
        {
            new KeyValuePair<string, double>("п", 1e-12),
            new KeyValuePair<string, double>("н", 1e-9),
            new KeyValuePair<string, double>("мк", 1e-6),
            new KeyValuePair<string, double>("м", 1e-3),
            new KeyValuePair<string, double>("", 1e0),
            new KeyValuePair<string, double>("к", 1e3),
            new KeyValuePair<string, double>("М", 1e6),
            new KeyValuePair<string, double>("Г", 1e9),
            new KeyValuePair<string, double>("Т", 1e12),

            // для нормального разбора чисел с английскими обозначениями)
            new KeyValuePair<string, double>("p",  1e-12),
            new KeyValuePair<string, double>("n",  1e-9),
            new KeyValuePair<string, double>("u",  1e-6),
            new KeyValuePair<string, double>("m",  1e-3),
            new KeyValuePair<string, double>("k",  1e+3),
            new KeyValuePair<string, double>("M",  1e+6),
            new KeyValuePair<string, double>("G",  1e+9),
            new KeyValuePair<string, double>("T",  1e+12),
        };

        /// <param name="suffix">приставка. пишется после числа, например для 5 КГц = "Гц"</param>
        public ValueWithSiSuffixFormatProvider(string suffix, string format = "G5") : base(suffix, format)
        {
        }

        public override string ValueToString(double value)
        {
            // Zero, and anything closer to zero than double.Epsilon, is formatted without a prefix
            // through the base class.
            if (Math.Abs(value) < double.Epsilon)
                return base.ValueToString(0.0);
            // найти последний префисок, меньше значения
            int prefix_index = 0;
            // Relies on the ascending order. For 4700 with suffix "Гц", "к" gives 4.7, but "М"
            // gives 0.0047 < 1, so the loop stops and the result is "4.7кГц". Values below 1e-12
            // keep index 0, "п".
            for (int i = 0; i < _prefixes.Length; i++)
            {
                double mod = Math.Abs(value/_prefixes[i].Value);
                if (mod < 1)
                    break;

                prefix_index = i;
            }

            return (value/_prefixes[prefix_index].Value).ToString(Format, CultureInfo.InvariantCulture) + _prefixes[prefix_index].Key + Suffix;
        }

        public override double ValueFromString(string text)
        {
            text = RemoveWhitespace(text);

            // The unit is optional on input; text without it is parsed the same way.
            if (text.EndsWith(Suffix))
                text = text.Substring(0, text.Length - Suffix.Length);
            // ищем приставку
            int prefix_index = -1;
            int best_st = text.Length;
            // Picks the matching prefix that starts earliest, which is the longest one. In "2.5мк"
            // both "к" and "мк" match; "мк" starts one place earlier and wins, giving 2.5e-6. The
            // empty prefix starts at the very end and never beats best_st, so text without a
            // prefix stays unscaled.
            for (int i = 0; i < _prefixes.Length; i++)
            {
                var pr = _prefixes[i].Key;
                if (text.EndsWith(pr))
                {
                    int st = text.Length - (pr.Length);
                    if (st < best_st)
                    {
                        prefix_index = i;
                        best_st = st;
                    }
                }
            }
            text = text.Substring(0, best_st);
            var res = base.ValueFromString(text);
            if (prefix_index != -1)
                res *= _prefixes[prefix_index].Value;
            return res;
        }
    }
}
