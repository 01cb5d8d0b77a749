/*
 * Computes min/max summaries over a run of entries whose times are stored with each entry rather
 * than derived from a fixed step. DataPacketFreeTime defines the calls: a caller asks for up to
 * pointsToCollectCnt entries starting at fromIndex. It gets back either a DataRange (the extremes
 * with their times) or a DataRangeProb (the extremes plus a running sum and count for an average).
 * DataPacket_DataSampleProb summarises raw DataSampleProb points, and DataPacket_DataRangeProb
 * summarises ranges that were already built, so the same two calls work level after level. Both
 * skip discontinuities when picking extremes, but take the span's MinTime and MaxTime from the
 * first and last entries of the window whatever those entries hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GraphComponent.Signal
{
    class DataPacket_DataSampleProb : DataPacketFreeTime
    {
        /// <summary>
        /// Held by reference; the window end in GetRange and GetRangeProb is checked against its
        /// current Count, while PointsCnt was fixed when the packet was built.
        /// </summary>
        public List<DataSampleProb> _data;


        public DataPacket_DataSampleProb(List<DataSampleProb> data)
            : base(data.Count)
        {
            _data = data;
        }

        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt)
        {
            // Inclusive last index, clamped to the end of the list. With 10 points, fromIndex 8
            // and count 5 give toIndex 12, cut to 9. With fromIndex 10, 10 > 9, so the NaN range
            // is returned.
            int toIndex = fromIndex + pointsToCollectCnt - 1;
            if (toIndex >= _data.Count)
            { toIndex = _data.Count - 1; }
            if (fromIndex>toIndex)
            { return DataRange.CreateNaN(); }

            DataRange fnd = default(DataRange);

            // Span times come from the window ends even when those entries are discontinuities, so
            // the reported time range covers gaps.
            fnd.MinTime = _data[fromIndex].Time;
            fnd.MaxTime = _data[toIndex].Time;

            // Advance to the first valid point; it seeds both extremes, so later comparisons never
            // start from NaN.
            while (fromIndex <= toIndex)
            {
                if (!(_data[fromIndex].IsDiscontinuity))
                { break; }
                fromIndex++;
            }

            // The window holds only discontinuities: both extremes get NaN values and are pinned
            // to the window's start time.
            if (fromIndex > toIndex)
            {
                fnd.MinSample.Time = fnd.MinTime;
                fnd.MaxSample.Time = fnd.MinTime;
                fnd.MaxSample.Value = Single.NaN;
                fnd.MinSample.Value = Single.NaN;
                return fnd;
            }

            fnd.MinSample.Time = fnd.MaxSample.Time = _data[fromIndex].Time;
            fnd.MinSample.Value = _data[fromIndex].ValueMin;
            fnd.MaxSample.Value = _data[fromIndex].ValueMax;

            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                if (!(_data[i].IsDiscontinuity))
                {
                    // Strict comparisons keep the earliest time when values tie; discontinuities
                    // inside the window are skipped entirely.
                    if (fnd.MinSample.Value > _data[i].ValueMin)
                    {
                        fnd.MinSample.Value = _data[i].ValueMin;
                        fnd.MinSample.Time = _data[i].Time;
                    }

                    if (fnd.MaxSample.Value < _data[i].ValueMax)
                    {
                        fnd.MaxSample.Value = _data[i].ValueMax;
                        fnd.MaxSample.Time = _data[i].Time;
                    }
                }
            }

            return fnd;

        }


        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = fromIndex + pointsToCollectCnt - 1;
            if (toIndex >= _data.Count)
            { toIndex = _data.Count - 1; }
            if (fromIndex > toIndex)
            { return DataRangeProb.CreateNaN(); }

            // Starting from CreateNaN leaves Summ as NaN, so if every entry is a discontinuity the
            // returned range reports IsDiscontinuity.
            DataRangeProb fnd = DataRangeProb.CreateNaN();

            fnd.MinTime = _data[fromIndex].Time;
            fnd.MaxTime = _data[toIndex].Time;

            while (fromIndex <= toIndex)
            {
                if (!(_data[fromIndex].IsDiscontinuity))
                { break; }
                fromIndex++;
            }

            if (fromIndex > toIndex)
            {
                fnd.MinSample.Time = fnd.MinTime;
                fnd.MaxSample.Time = fnd.MinTime;
                fnd.MaxSample.Value = Single.NaN;
                fnd.MinSample.Value = Single.NaN;
                return fnd;
            }

            fnd.MinSample.Time = fnd.MaxSample.Time = _data[fromIndex].Time;
            fnd.MinSample.Value = _data[fromIndex].ValueMin;
            fnd.MaxSample.Value = _data[fromIndex].ValueMax;
            fnd.Cnt = 1;
            // Summ adds each valid point's average and Cnt counts valid points only. For example,
            // averages 2 and 4 around a gap give Summ 6, Cnt 2, and Average 3.
            fnd.Summ = _data[fromIndex].ValueAverage;

            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                if (!(_data[i].IsDiscontinuity))
                {
                    if (fnd.MinSample.Value > _data[i].ValueMin)
                    {
                        fnd.MinSample.Value = _data[i].ValueMin;
                        fnd.MinSample.Time = _data[i].Time;
                    }
                    if (fnd.MaxSample.Value < _data[i].ValueMax)
                    {
                        fnd.MaxSample.Value = _data[i].ValueMax;
                        fnd.MaxSample.Time = _data[i].Time;
                    }
                    fnd.Cnt += 1;
                    fnd.Summ += _data[i].ValueAverage;
                }
            }

            return fnd;
        }

    }




    /// <summary>
    /// Base for packets of time-stamped entries; PointsCnt is copied from the list count once, in
    /// the constructor.
    /// </summary>
    abstract class DataPacketFreeTime
    {
        public readonly int PointsCnt;

        /// <summary>
        /// fromIndex is the first entry and pointsToCollectCnt the most entries to take; both
        /// implementations clamp the end to the data and return a NaN range when nothing remains.
        /// </summary>
        public abstract DataRange GetRange(int fromIndex, int pointsToCollectCnt);
        public abstract DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt);


        protected DataPacketFreeTime(int pointsCnt)
        {
            PointsCnt = pointsCnt;
        }
    }





    /// <summary>
    /// Same window logic as DataPacket_DataSampleProb, but each entry is already a range, so a
    /// window of ranges folds into one coarser range.
    /// </summary>
    class DataPacket_DataRangeProb : DataPacketFreeTime
    {
        List<DataRangeProb> _data;


        public DataPacket_DataRangeProb(List<DataRangeProb> data)
            : base(data.Count)
        {
            _data = data;
        }

        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = fromIndex + pointsToCollectCnt - 1;
            if (toIndex >= _data.Count)
            { toIndex = _data.Count - 1; }
            if (fromIndex>toIndex)
            { return DataRange.CreateNaN(); }

            DataRange fnd = default(DataRange);

            // The span runs from the first range's MinTime to the last range's MaxTime, so it
            // covers the full extent of the inner ranges.
            fnd.MinTime = _data[fromIndex].MinTime;
            fnd.MaxTime = _data[toIndex].MaxTime;

            while (fromIndex <= toIndex)
            {
                if (!(_data[fromIndex].IsDiscontinuity))
                { break; }
                fromIndex++;
            }

            if (fromIndex > toIndex)
            {
                fnd.MinSample.Value = Single.NaN;
                fnd.MaxSample.Value = Single.NaN;
                fnd.MinSample.Time = fnd.MinTime;
                fnd.MaxSample.Time = fnd.MinTime;
                return fnd;
            }

            fnd.MinSample.Value = _data[fromIndex].MinSample.Value;
            fnd.MaxSample.Value = _data[fromIndex].MaxSample.Value;
            // Extremes keep the times at which the source range found them, not the source range's
            // start time.
            fnd.MinSample.Time = _data[fromIndex].MinSample.Time;
            fnd.MaxSample.Time = _data[fromIndex].MaxSample.Time;


            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                if (!(_data[i].IsDiscontinuity))
                {
                    if (fnd.MinSample.Value > _data[i].MinSample.Value)
                    {
                        fnd.MinSample.Value = _data[i].MinSample.Value;
                        fnd.MinSample.Time = _data[i].MinSample.Time;
                    }

                    if (fnd.MaxSample.Value < _data[i].MaxSample.Value)
                    {
                        fnd.MaxSample.Value = _data[i].MaxSample.Value;
                        fnd.MaxSample.Time = _data[i].MaxSample.Time;
                    }
                }
            }


            return fnd;
        }
        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = fromIndex + pointsToCollectCnt - 1;
            if (toIndex >= _data.Count)
            { toIndex = _data.Count - 1; }
            if (fromIndex > toIndex)
            { return DataRangeProb.CreateNaN(); }

            DataRangeProb fnd = DataRangeProb.CreateNaN();

            fnd.MinTime = _data[fromIndex].MinTime;
            fnd.MaxTime = _data[toIndex].MaxTime;

            while (fromIndex <= toIndex)
            {
                if (!(_data[fromIndex].IsDiscontinuity))
                { break; }
                fromIndex++;
            }

            if (fromIndex > toIndex)
            {
                fnd.MinSample.Value = Single.NaN;
                fnd.MaxSample.Value = Single.NaN;
                fnd.MinSample.Time = fnd.MinTime;
                fnd.MaxSample.Time = fnd.MinTime;
                return fnd;
            }

            fnd.MinSample.Value = _data[fromIndex].MinSample.Value;
            fnd.MaxSample.Value = _data[fromIndex].MaxSample.Value;
            fnd.MinSample.Time = _data[fromIndex].MinSample.Time;
            fnd.MaxSample.Time = _data[fromIndex].MaxSample.Time;
            fnd.Cnt = 1;
            // Each non-gap range adds its own Average and counts once, however many points it
            // summarised. Ranges averaging 2 over 4 points and 6 over 1 point give Summ 8, Cnt 2,
            // Average 4.
            fnd.Summ = _data[fromIndex].Average;

            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                if (!(_data[i].IsDiscontinuity))
                {
                    if (fnd.MinSample.Value > _data[i].MinSample.Value)
                    {
                        fnd.MinSample.Value = _data[i].MinSample.Value;
                        fnd.MinSample.Time = _data[i].MinSample.Time;
                    }
                    if (fnd.MaxSample.Value < _data[i].MaxSample.Value)
                    {
                        fnd.MaxSample.Value = _data[i].MaxSample.Value;
                        fnd.MaxSample.Time = _data[i].MaxSample.Time;
                    }
                    fnd.Cnt += 1;
                    fnd.Summ += _data[i].Average;
                }
            }

            return fnd;
        }
    }


}
