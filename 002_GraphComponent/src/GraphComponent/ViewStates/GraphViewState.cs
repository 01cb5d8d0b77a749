/*
 * Records one graph by its full name, together with its color, visibility and markers. Restore
 * finds the matching live graph, attaches it to a given axis, and replaces its markers.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using Libraries.Themes;

namespace GraphComponent.ViewStates {
    public class GraphViewState {
        public static Color DefaultColor = Color.Gray;

        [XmlAttribute("id")]
        public string ID;

        private Color _color;
        [XmlAttribute("color")]
        public string ColorAsString {
            // For a color built from ARGB, Name is its hex value, so the attribute round-trips
            // through the setter below.
            get => _color.Name;
            set {
                // A named color such as "Red" is used directly. Otherwise the text is parsed as
                // hex ARGB, so "ff336699" becomes Color.FromArgb(0xff336699), and anything else
                // falls back to DefaultColor.
                _color = Color.FromName(value);
                if (!_color.IsKnownColor) {
                    // try to parse as hex number
                    if (int.TryParse(value, System.Globalization.NumberStyles.HexNumber, null, out int intColor)) {
                        _color = Color.FromArgb(intColor);
                        return;
                    }
                    _color = DefaultColor;
                }
            }
        }

        [XmlAttribute("visible"), System.ComponentModel.DefaultValue(true)]
        public bool Visible = true;

        [XmlElement("Marker")]
        public List<MarkerViewState> Markers;

        // must be here because of XmlSerializer
        internal GraphViewState() {
        }

        public GraphViewState(GraphWrapper graph) {
            ID = graph.Graph.FullName;
            _color = graph.Color;
            Visible = graph.Visible;
            if (graph.Graph.Markers.Count > 0) {
                Markers = new List<MarkerViewState>();
                foreach (Marker marker in graph.Graph.Markers) {
                    Markers.Add(new MarkerViewState(marker));
                }
            }
        }

        public bool Valid => !string.IsNullOrEmpty(ID);

        public void Restore(GraphControl graphctrl, Axis axis, Theme theme) {
            string id = ID;
            // A graph whose ID matches no live graph is skipped silently.
            GraphWrapper gw = graphctrl.Graphs.FirstOrDefault(g => g.Graph?.FullName == id);
            if (gw == null) {
                return;
            }
            gw.Axis = axis;
            gw.Color = _color;
            graphctrl.ShowHideGraph(gw, Visible);
            // Markers are cleared before the saved ones are added, so restoring twice does not
            // duplicate them.
            gw.ClearMarkers();
            if (Markers != null && Markers.Count > 0) {
                foreach (MarkerViewState marker in Markers) {
                    gw.Graph.Markers.Add(marker.Restore(theme));
                }
            }
        }
    }
}
