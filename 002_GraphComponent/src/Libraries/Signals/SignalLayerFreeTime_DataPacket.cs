/*
 * Wraps a list of collected points, either ranges or single samples, as a packet that reports the
 * time span and the min/max values over a sub-run of its points. A caller passes a start index and
 * a point count. Each GetRange clamps the end to the list, skips leading discontinuity markers,
 * seeds the result from the first real point and folds the rest in, leaving markers out of the
 * min/max. The sample-based packet can also fill a DataRangeProb with the count and sum of real
 * values; the range-based one throws instead.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

#pragma warning disable 661, 660

namespace Libraries.Signals
{
    abstract class DataPacketFreeTime
    {
        /// <summary>количество точек в пакете данных</summary>
        public readonly int PointsCnt;

        public abstract DataRange GetRange(int fromIndex, int pointsToCollectCnt);
        public abstract DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt);

        protected DataPacketFreeTime(int pointsCnt)
        {
            PointsCnt = pointsCnt;
        }
    }

    class DataPacket_DataRange : DataPacketFreeTime
    {
        readonly List<DataRange> _data;

        public DataPacket_DataRange(List<DataRange> data)
            : base(data.Count)
        {
            _data = data;
        }

        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt)
        {
            // This is the inclusive end index, clamped to the last element. With zero points or a
            // start past the end, fromIndex exceeds it and a NaN range is returned. For example,
            // with 10 items, from 8 and count 5, to = 12 clamps to 9.
            int to = fromIndex + pointsToCollectCnt - 1;
            if (to >= _data.Count) to = _data.Count - 1;
            if (fromIndex > to) return DataRange.CreateNaN();

            DataRange ret = new DataRange();
            // The time span comes from the first and last items of the window even when those
            // items are discontinuity markers.
            ret.MinTime = _data[fromIndex].MinTime;
            ret.MaxTime = _data[to].MaxTime;
            for (; fromIndex <= to; fromIndex++)
                if (!_data[fromIndex].IsDiscontinuity) break;
            // Every item in the window is a marker, so the span is kept but both values are NaN
            // and both sample times sit at MinTime.
            if (fromIndex > to)
            {
                ret.MinSample.Value = float.NaN;
                ret.MaxSample.Value = float.NaN;
                ret.MinSample.Time = ret.MinTime;
                ret.MaxSample.Time = ret.MinTime;
                return ret;
            }
            ret.MinSample.Value = _data[fromIndex].MinSample.Value;
            ret.MaxSample.Value = _data[fromIndex].MaxSample.Value;
            ret.MinSample.Time = _data[fromIndex].MinSample.Time;
            ret.MaxSample.Time = _data[fromIndex].MaxSample.Time;
            for (var i = fromIndex + 1; i <= to; i++)
            {
                // Min and max are tested separately because each item carries its own pair. For
                // example, (1,5), (0,3), (2,7) gives min 0 from the second item and max 7 from the
                // third.
                if (!_data[i].IsDiscontinuity)
                {
                    if (ret.MinSample.Value > _data[i].MinSample.Value)
                    {
                        ret.MinSample.Value = _data[i].MinSample.Value;
                        ret.MinSample.Time = _data[i].MinSample.Time;
                    }
                    if (ret.MaxSample.Value < _data[i].MaxSample.Value)
                    {
                        ret.MaxSample.Value = _data[i].MaxSample.Value;
                        ret.MaxSample.Time = _data[i].MaxSample.Time;
                    }
                }
            }
            return ret;
        }

        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt)
        {
            throw new Exception("GetRangeProb couldn't be called from DataRange - not enough information to process");
        }
    }

    class DataPacket_DataSample : DataPacketFreeTime
    {
        public List<DataSample> Data;

        public DataPacket_DataSample(List<DataSample> data)
            : base(data.Count)
        {
            Data = data;
        }

        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt)
        {
            int to = fromIndex + pointsToCollectCnt - 1;
            if (to >= Data.Count) to = Data.Count - 1;
            if (fromIndex > to) return DataRange.CreateNaN();

            DataRange ret = new DataRange();
            ret.MinTime = Data[fromIndex].Time;
            ret.MaxTime = Data[to].Time;
            for (; fromIndex <= to; fromIndex++)
                if (!Data[fromIndex].IsDiscontinuity) break;
            if (fromIndex > to)
            {
                ret.MinSample.Time = ret.MinTime;
                ret.MaxSample.Time = ret.MinTime;
                ret.MaxSample.Value = float.NaN;
                ret.MinSample.Value = float.NaN;
                return ret;
            }
            ret.MinSample.Time = ret.MaxSample.Time = Data[fromIndex].Time;
            ret.MinSample.Value = ret.MaxSample.Value = Data[fromIndex].Value;
            for (var i = fromIndex + 1; i <= to; i++)
            {
                if (!Data[i].IsDiscontinuity)
                {
                    // The else-if is enough here: the pair starts equal and min never exceeds max
                    // afterwards, so one value cannot lower the min and raise the max at once.
                    if (ret.MinSample.Value > Data[i].Value)
                    {
                        ret.MinSample.Value = Data[i].Value;
                        ret.MinSample.Time = Data[i].Time;
                    }
                    else if (ret.MaxSample.Value < Data[i].Value)
                    {
                        ret.MaxSample.Value = Data[i].Value;
                        ret.MaxSample.Time = Data[i].Time;
                    }
                }
            }
            return ret;
        }
        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt)
        {
            int to = fromIndex + pointsToCollectCnt - 1;
            if (to >= Data.Count) to = Data.Count - 1;
            if (fromIndex > to) return DataRangeProb.CreateNaN();

            // Starts from the NaN template, so fields not set below keep their template values
            // when the window holds only markers.
            DataRangeProb ret = DataRangeProb.CreateNaN();
            ret.MinTime = Data[fromIndex].Time;
            ret.MaxTime = Data[to].Time;
            DataSample sample;
            for (; fromIndex <= to; fromIndex++)
            {
                sample = Data[fromIndex];
                if (!sample.IsDiscontinuity) break;
            }
            if (fromIndex > to)
            {
                ret.MinSample.Time = ret.MinTime;
                ret.MaxSample.Time = ret.MinTime;
                ret.MaxSample.Value = float.NaN;
                ret.MinSample.Value = float.NaN;
                return ret;
            }
            ret.MinSample.Time = ret.MaxSample.Time = Data[fromIndex].Time;
            // Sum and count begin with the first real value, and markers are skipped for both, so
            // Summ / Cnt is the mean of the real values. For example, values 2, marker, 5, 3 give
            // Cnt 3, Summ 10, min 2 and max 5.
            ret.Summ = ret.MinSample.Value = ret.MaxSample.Value = Data[fromIndex].Value;
            ret.Cnt = 1;
            for (var i = fromIndex + 1; i <= to; i++)
            {
                sample = Data[i];
                if (!sample.IsDiscontinuity)
                {
                    if (ret.MinSample.Value > Data[i].Value)
                    {
                        ret.MinSample.Value = Data[i].Value;
                        ret.MinSample.Time = Data[i].Time;
                    }
                    else if (ret.MaxSample.Value < Data[i].Value)
                    {
                        ret.MaxSample.Value = Data[i].Value;
                        ret.MaxSample.Time = Data[i].Time;
                    }
                    ret.Cnt++;
                    ret.Summ += Data[i].Value;
                }
            }
            return ret;
        }
    }
}
