/*
 * Holds one marker's caption, position, anchor and group for XML. The group is written under the
 * attribute name "style". Restore builds a fresh Marker with the given theme and returns it, and
 * the caller adds it to a graph.
 */
using System.Xml.Serialization;
using Libraries.Themes;

namespace GraphComponent.ViewStates {
    public class MarkerViewState {
        public string Caption;

        [XmlAttribute("x")]
        public double X;

        [XmlAttribute("y")]
        public double Y;

        [XmlAttribute("anchor")]
        public AnchorXY Anchor;

        [XmlAttribute("style")]
        public int Group;

        // must be here because of XmlSerializer
        internal MarkerViewState() {
        }

        public MarkerViewState(Marker marker) {
            Caption = marker.Caption;
            X = marker.X;
            Y = marker.Y;
            Group = marker.Group;
            Anchor = marker.Anchor;
        }

        public bool Valid => true; 

        public Marker Restore(Theme theme) {
            Marker marker = new Marker(X, Y, Caption, Anchor, Group, theme);
            return marker;
        }
    }
}
