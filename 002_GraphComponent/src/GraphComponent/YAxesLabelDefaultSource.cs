/*
 * Splits a row of equally wide Y axes into caption spans, merging neighbours whose labels match
 * ordinally ignoring case; each run uses the caption of its first axis.
 */
using System.Collections.Generic;
using System.Linq;
using Libraries;

namespace GraphComponent
{
    public class YAxesLabelDefaultSource : IYAxesLabelsSource
    {
        public IList<XLabelPixelated> GetYAxesLabels(List<Axis> yAxes, int axisWidth)
        {
            if (yAxes.Count == 0)
                return XLabelCollection.Empty;
            var answer = new List<XLabelPixelated>(yAxes.Count);
            int start = 0;
            int pixel = start;
            string lastLabel = yAxes[0].Label;
            for (int iAxis = 0; iAxis < yAxes.Count; iAxis++)
            {
                // e.g. labels A, a, B at width 40 give (A, 0, 80) and (B, 80, 119): inner spans
                // end on the next span's start pixel, the final one a pixel earlier.
                pixel += axisWidth;
                if (iAxis + 1 >= yAxes.Count)
                {
                    answer.Add(new XLabelPixelated(lastLabel, start, pixel - 1));
                    break;
                }
                string nextLabel = yAxes[iAxis + 1].Label;
                if (string.Equals(lastLabel, nextLabel, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // Label changed:
                answer.Add(new XLabelPixelated(lastLabel, start, pixel));
                lastLabel = nextLabel;
                start = pixel;
            }
            return answer;
        }

        public int RowCount
        {
            get { return 1; }
        }
    }
}
