/*
 * Abstract packet of evenly spaced samples. It holds a point count, a start time, a fixed step dT
 * and the absolute index of its first point; subclasses implement GetRange to collect a slice of
 * points from an index.
 */
namespace GraphComponent.Signal
{
    abstract class DataPacketFixedFreq
    {
        public abstract DataRangeFixProb GetRange(int fromIndex, int pointsToCollectCnt);
        public readonly int PointsCnt;
        public readonly double StartTime;
        public readonly double dT;
        public readonly long indexOfFirstPointInPacket;

        protected DataPacketFixedFreq(int pointsCnt, double startTime, double dT, long indexOfFirstPointInPacket)
        { PointsCnt = pointsCnt; this.dT = dT; this.StartTime = startTime; this.indexOfFirstPointInPacket = indexOfFirstPointInPacket; }
    }
}
