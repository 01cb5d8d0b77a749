/*
 * Captures a graph control's whole view as an XML-serializable tree: markers mode, sight point,
 * X-axis measure tools, the X axis, and Y axes with their graphs and markers. The tree converts to
 * and from strings or files. Restore pushes each part back into a live control in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace GraphComponent.ViewStates {
    [XmlRoot("GraphControlViewState")]
    public class GraphControlViewState {
        [XmlAttribute("version")]
        public string Version;

        /// <summary>
        /// XmlSerializer omits this element when the value equals the declared default.
        /// </summary>
        [System.ComponentModel.DefaultValue(GraphControl.MarkersModeEnum.ForbidManipulate_HideMarkers)]
        public GraphControl.MarkersModeEnum MarkersMode;

        public SightPointViewState SightPoint;

        [XmlArrayItem("MeasureTool")]
        public List<MeasureToolViewState> MeasureTools;

        public AxisViewState XAxis;

        [XmlArrayItem("YAxis")]
        public List<YAxisViewState> YAxes;

        // must be here because of XmlSerializer
        internal GraphControlViewState() {
        }

        /// <summary>
        /// Lists stay null when there is nothing to hold, so no empty element is written. With
        /// onlyVisible, hidden axes are skipped, and the same flag filters graphs inside each
        /// YAxisViewState.
        /// </summary>
        public GraphControlViewState(GraphControl graph, bool onlyVisible = true) {
            Version = "2.0";
            MarkersMode = graph.MarkersMode;
            SightPoint = new SightPointViewState(graph);
            if (graph.XAxis.MeasTools.Count > 0) {
                MeasureTools = new List<MeasureToolViewState>();
                foreach (AxisMeasureTool tool in graph.XAxis.MeasTools) {
                    MeasureTools.Add(new MeasureToolViewState(tool));
                }
            }
            XAxis = new AxisViewState(graph.XAxis);
            if (graph.Axes.Count > 0) {
                YAxes = new List<YAxisViewState>();
                foreach (Axis axis in graph.Axes) {
                    if (axis.Visible || !onlyVisible) {
                        YAxes.Add(new YAxisViewState(axis, onlyVisible));
                    }
                }
            }
        }

        public bool Valid => true;

        public void Restore(GraphControl graphctrl) {
            SightPoint?.Restore(graphctrl);
            // Every live measure tool is cleared and collapsed first, so tools with no saved
            // counterpart end up empty.
            foreach (AxisMeasureTool tool in graphctrl.XAxis.MeasTools) {
                tool.RemoveAllCursors();
                tool.Collapsed = true;
            }
            if (MeasureTools != null && MeasureTools.Count > 0) {
                // Saved tools are paired with live ones by position. Any surplus on either side is
                // ignored.
                int cnt = Math.Min(graphctrl.XAxis.MeasTools.Count, MeasureTools.Count);
                for (int i = 0; i < cnt; i++) {
                    MeasureTools[i].Restore(graphctrl.XAxis.MeasTools[i]);
                }
            }
            // All graphs are hidden before the Y axes restore, so only graphs named in the saved
            // state reappear, each with its saved visibility.
            foreach (GraphWrapper graph in graphctrl.Graphs) {
                graphctrl.ShowHideGraph(graph, false);
            }
            // Each YAxisViewState moves its graphs onto one axis and then applies that axis's
            // range, so this runs before the X axis and markers mode.
            if (YAxes != null) {
                foreach (YAxisViewState axis in YAxes) {
                    axis.Restore(graphctrl);
                }
            }
            XAxis?.Restore(graphctrl.XAxis);
            graphctrl.MarkersMode = MarkersMode;
        }

        /// <summary>
        /// A null encoding defaults to UTF-8 in the writer settings.
        /// </summary>
        public string Serialize(bool omitXmlDeclaration = true, Encoding encoding = null) {
            if (encoding == null) {
                encoding = Encoding.UTF8;
            }
            XmlSerializer serializer = new XmlSerializer(typeof(GraphControlViewState));
            XmlWriterSettings settings = new XmlWriterSettings {
                OmitXmlDeclaration = omitXmlDeclaration,
                Indent = true,
                Encoding = encoding,
            };
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, settings)) {
                serializer.Serialize(writer, this);
            }
            return sb.ToString();
        }

        public void Serialize(string file, bool omitXmlDeclaration = true, Encoding encoding = null) {
            if (encoding == null) {
                encoding = Encoding.UTF8;
            }
            XmlSerializer serializer = new XmlSerializer(typeof(GraphControlViewState));
            // FileMode.Create overwrites an existing file.
            using (FileStream fileStream = new FileStream(file, FileMode.Create)) {
                XmlWriterSettings settings = new XmlWriterSettings {
                    OmitXmlDeclaration = omitXmlDeclaration,
                    Indent = true,
                    Encoding = encoding,
                };
                using (XmlWriter writer = XmlWriter.Create(fileStream, settings)) {
                    serializer.Serialize(writer, this);
                }
            }
        }

        public static GraphControlViewState DeserializeFromString(string graphContent) {
            XmlSerializer serializer = new XmlSerializer(typeof(GraphControlViewState));
            using (TextReader sr = new StringReader(graphContent)) {
                return (GraphControlViewState)serializer.Deserialize(sr);
            }
        }

        public static GraphControlViewState DeserializeFromFile(string file) {
            XmlSerializer serializer = new XmlSerializer(typeof(GraphControlViewState));
            // FileMode.Open throws if the file does not exist. Malformed XML surfaces as an
            // exception from Deserialize.
            using (FileStream fileStream = new FileStream(file, FileMode.Open)) {
                using (XmlReader reader = XmlReader.Create(fileStream)) {
                    return (GraphControlViewState)serializer.Deserialize(reader);
                }
            }
        }
    }
}
