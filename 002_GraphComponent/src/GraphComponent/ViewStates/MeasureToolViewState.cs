/*
 * Holds a measure tool's collapsed flag and cursor positions, written as repeated Cursor elements.
 * Cursors stays null when there are none. Restore clears the tool, re-adds the cursors in saved
 * order, and then sets the collapsed state.
 */
using System.Xml.Serialization;

namespace GraphComponent.ViewStates {
    public class MeasureToolViewState {
        [XmlAttribute("collapsed")]
        public bool Collapsed;

        [XmlElement("Cursor")]
        public double[] Cursors;

        // must be here because of XmlSerializer
        internal MeasureToolViewState() {
        }

        public MeasureToolViewState(AxisMeasureTool tool) {
            Collapsed = tool.Collapsed;
            if (tool.Cursors.Count > 0) {
                Cursors = tool.Cursors.ToArray();
            }
        }

        public bool Valid => true;

        public void Restore(AxisMeasureTool tool) {
            tool.RemoveAllCursors();
            if (Cursors != null) {
                for (int i = 0; i < Cursors.Length; i++) {
                    tool.AddCursor(Cursors[i]);
                }
            }
            tool.Collapsed = Collapsed;
        }
    }
}
