/*
 * Holds the sight point's position and visibility. Restore sets the position before the
 * visibility, so the point appears where it was saved.
 */
using System.Xml.Serialization;

namespace GraphComponent.ViewStates {
    public class SightPointViewState {
        [XmlAttribute("visible")]
        public bool Visible;

        [XmlAttribute("position")]
        public double Position;

        // must be here because of XmlSerializer
        internal SightPointViewState() {
        }

        public SightPointViewState(GraphControl graphctrl) {
            Visible = graphctrl.ShowSightPoint;
            Position = graphctrl.SightPoint;
        }

        public bool Valid => true;

        public void Restore(GraphControl graphctrl) {
            graphctrl.SightPoint = Position;
            graphctrl.ShowSightPoint = Visible;
        }
    }
}
