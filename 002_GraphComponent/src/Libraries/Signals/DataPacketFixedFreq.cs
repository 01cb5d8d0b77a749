/*
 * Base for a packet of evenly spaced samples: it holds the point count, the first sample's time,
 * the fixed step dT and the first point's index in the whole stream, and subclasses implement
 * GetRange to fold a run of points into one DataRangeFixProb.
 */
using System.Windows.Forms;


namespace Libraries.Signals
{
    abstract class DataPacketFixedFreq
    {
        public readonly int PointsCnt;
        public readonly double StartTime;
        public readonly double dT;
        public readonly long indexOfFirstPointInPacket;

        public abstract DataRangeFixProb GetRange(int fromIndex, int pointsToCollectCnt);

        protected DataPacketFixedFreq(int pointsCnt, double startTime, double dT, 
            long indexOfFirstPointInPacket)
        {
            PointsCnt = pointsCnt;
            this.dT = dT;
            StartTime = startTime;
            this.indexOfFirstPointInPacket = indexOfFirstPointInPacket;
        }
    }
}
