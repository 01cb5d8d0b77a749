/*
 * Extends an axis snapshot with the graphs it held.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GraphComponent.ViewStates {
    public class YAxisViewState : AxisViewState {
        [XmlElement("Graph")]
        public List<GraphViewState> Graphs;

        // must be here because of XmlSerializer
        internal YAxisViewState() {
        }

        public YAxisViewState(Axis axis, bool onlyVisible) : base(axis) {
            if (axis.Graphs.Count > 0) {
                Graphs = new List<GraphViewState>();
                foreach (GraphWrapper graphctrl in axis.Graphs) {
                    if (graphctrl.Visible || !onlyVisible) {
                        Graphs.Add(new GraphViewState(graphctrl));
                    }
                }
            }
        }

        public void Restore(GraphControl graphctrl) {
            if (Graphs == null || Graphs.Count < 1) {
                return;
            }
            // The target axis is whichever live axis currently holds the first saved graph. If
            // there are no saved graphs or that graph is missing, nothing is restored, not even
            // the range.
            GraphWrapper gw = graphctrl.Graphs.FirstOrDefault(g => g.Graph.FullName == Graphs[0].ID);
            if (gw == null) {
                return;
            }
            Axis axis = gw.Axis;
            // Every saved graph is moved onto that one axis, even graphs that now live elsewhere.
            foreach (GraphViewState graph in Graphs) {
                graph.Restore(graphctrl, axis, graphctrl.Theme);
            }
            // restore only for really restored y-axis
            Restore(axis);
        }
    }
}
