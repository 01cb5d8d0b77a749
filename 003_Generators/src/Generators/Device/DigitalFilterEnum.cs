/*
 * Wraps a DigitalFilterType so a filter choice can be shown by name: Value gives back the raw type
 * and DisplayValue gives the label.
 */
using GeneratorsLib;

namespace Generators.Device
{
    public class DigitalFilterEnum
    {
        public DigitalFilterEnum(DigitalFilterType types)
        {
            this.types = types;
        }

        public DigitalFilterType Value
        {
            get { return types; }
        }

        public string DisplayValue
        {
            get { return ToString(); }
        }

        public override string ToString()
        {
            // Any type other than None and Sinc keeps this default label.
            string filterName = "Unknown Filter";
            switch (types)
            {
                case DigitalFilterType.None:
                    filterName = "Выкл.";
                    break;
                case DigitalFilterType.Sinc:
                    filterName = "1/Sinc";
                    break;
            }
            return filterName;
        }

        private DigitalFilterType types;
    }
}
