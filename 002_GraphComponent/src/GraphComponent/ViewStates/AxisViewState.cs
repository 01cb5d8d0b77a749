/*
 * Captures and reapplies an axis's name, units, visible min/max and sort key as XML attributes.
 */
using System.Xml.Serialization;

namespace GraphComponent.ViewStates {
    public class AxisViewState {
        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("units"), System.ComponentModel.DefaultValue("")]
        public string Units;

        [XmlAttribute("min")]
        public double MinValue;

        [XmlAttribute("max")]
        public double MaxValue;

        [XmlAttribute("sortkey")]
        public string SortKey;

        // must be here because of XmlSerializer
        internal AxisViewState() {
        }

        public AxisViewState(Axis axis) {
            MinValue = axis.MinValue;
            MaxValue = axis.MaxValue;
            Name = axis.Name;
            Units = axis.Units;
            SortKey = axis.SortKey;
        }

        /// <summary>
        /// Valid is false when min is not below max, including when either is NaN.
        /// </summary>
        public bool Valid => MinValue < MaxValue;

        public void Restore(Axis axis) {
            axis.Name = Name;
            axis.Units = Units;
            if (Valid) {
                // The range is applied only when Valid, mapped across the full pixel span from 0
                // to axis.Length. Name, units and sort key are restored regardless.
                axis.SetView(MinValue, MaxValue, 0, axis.Length);
            }
            axis.SortKey = SortKey;
        }
    }
}
