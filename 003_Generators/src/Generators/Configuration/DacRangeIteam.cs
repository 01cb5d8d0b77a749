/*
 * Wraps a DacRange for display. ToString gives a Russian label with the volt range, or a fixed
 * fallback text for a value it doesn't list, and equality compares the wrapped range.
 */
using System;

namespace Generators.Configuration
{
    public class DacRangeIteam
    {
        private GeneratorsLib.DacRange _dacRange;

        public DacRangeIteam(GeneratorsLib.DacRange dacRange)
        {
            _dacRange = dacRange;
        }

        public GeneratorsLib.DacRange GetRange()
        {
            return _dacRange;
        }

        public override string ToString()
        {
            if (_dacRange == GeneratorsLib.DacRange.Minus3Plus3)
                return "-3/+3 В";
            else if (_dacRange == GeneratorsLib.DacRange.Minus10Plus10)
                return "-10/+10 В";
            else if (_dacRange == GeneratorsLib.DacRange.Minus2Plus2)
                return "-2/+2 В";
            else if (_dacRange == GeneratorsLib.DacRange.NotRange)
                return "Диапозон";
            return "DacRange ToString";
        }

        public override bool Equals(object obj)
        {
            var other = obj as DacRangeIteam;
            return other != null && _dacRange.Equals(other._dacRange);
        }

        /// <summary>
        /// Compares the wrapped value with a plain DacRange rather than with another item.
        /// </summary>
        public bool Equal(GeneratorsLib.DacRange range)
        {
            return _dacRange.Equals(range);
        }
    }
}
