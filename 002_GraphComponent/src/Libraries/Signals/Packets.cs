/*
 * Wraps in-memory lists of points as packets that answer range queries over a window of indexes.
 * Each class clamps the window to its list and takes the time span from the first and last entries
 * of the window. It then skips leading discontinuities and folds the remaining real entries into
 * the extremes. GetRangeProb also builds a sum and a count for the average. One class holds
 * already aggregated DataRangeProb entries, the other holds single DataSampleProb points, each
 * with its own min, max and average values.
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
    internal class DataPacket_DataRangeProb : DataPacketFreeTime
    {
        /// <summary>
        /// The list object passed to the constructor, whose count is handed to the base at
        /// construction.
        /// </summary>
        private List<DataRangeProb> _data;

        public DataPacket_DataRangeProb(List<DataRangeProb> data)
            : base(data.Count)
        {
            this._data = data;
        }

        /// <summary>
        /// Returns the min and max over at most pointsToCollectCnt entries starting at fromIndex.
        /// Example: 12 entries, fromIndex 5 and pointsToCollectCnt 10 give toIndex 14, clamped to
        /// 11. A count of 0 or less, or a start past the end, leaves fromIndex above toIndex and
        /// yields CreateNaN.
        /// </summary>
        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = (fromIndex + pointsToCollectCnt - 1);
            if (toIndex >= _data.Count)
                toIndex = _data.Count - 1;

            if (fromIndex > toIndex)
                return DataRange.CreateNaN();

            DataRange result = new DataRange();
            // The span uses the window edges even when those entries are discontinuities.
            result.MinTime = _data[fromIndex].MinTime;
            result.MaxTime = _data[toIndex].MaxTime;

            // Найдём первую точку отличную от разрыва и в дальнейшем для начала распределения используем её
            while (fromIndex <= toIndex)
            {
                if (_data[fromIndex].IsDiscontinuity == false)
                    break;
                fromIndex++;
            }

            // Every entry in the window is a discontinuity: the values are NaN but the span is
            // kept, and both sample times point at its start.
            if (fromIndex > toIndex)
            {
                result.MinSample.Value = float.NaN;
                result.MaxSample.Value = float.NaN;
                result.MinSample.Time = result.MinTime;
                result.MaxSample.Time = result.MinTime;
                return result;
            }

            result.MinSample.Value = _data[fromIndex].MinSample.Value;
            result.MaxSample.Value = _data[fromIndex].MaxSample.Value;
            result.MinSample.Time = _data[fromIndex].MinSample.Time;
            result.MaxSample.Time = _data[fromIndex].MaxSample.Time;

            // Discontinuities inside the window are skipped rather than ending the scan, so gaps
            // do not split the result.
            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                if (_data[i].IsDiscontinuity == false)
                {
                    if (result.MinSample.Value > _data[i].MinSample.Value)
                    {
                        result.MinSample.Value = _data[i].MinSample.Value;
                        result.MinSample.Time = _data[i].MinSample.Time;
                    }
                    if (result.MaxSample.Value < _data[i].MaxSample.Value)
                    {
                        result.MaxSample.Value = _data[i].MaxSample.Value;
                        result.MaxSample.Time = _data[i].MaxSample.Time;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same scan as GetRange, but it also averages the real entries. Each entry adds its own
        /// Average as one term, so entries with different Cnt weigh the same: averages 2 and 8 give
        /// 5.
        /// </summary>
        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = (fromIndex + pointsToCollectCnt - 1);
            if (toIndex >= _data.Count)
                toIndex = _data.Count - 1;

            if (fromIndex > toIndex)
                return DataRangeProb.CreateNaN();

            // Starting from CreateNaN keeps Summ NaN, and so the result a discontinuity, when no
            // real entry is found below.
            DataRangeProb result = DataRangeProb.CreateNaN();
            result.MinTime = _data[fromIndex].MinTime;
            result.MaxTime = _data[toIndex].MaxTime;

            // Найдём первую точку отличную от разрыва и в дальнейшем для начала распределения используем её
            while (fromIndex <= toIndex)
            {
                if (_data[fromIndex].IsDiscontinuity == false)
                    break;
                fromIndex++;
            }

            if (fromIndex > toIndex)
            {
                result.MinSample.Value = float.NaN;
                result.MaxSample.Value = float.NaN;
                result.MinSample.Time = result.MinTime;
                result.MaxSample.Time = result.MinTime;
                return result;
            }

            result.MinSample.Value = _data[fromIndex].MinSample.Value;
            result.MaxSample.Value = _data[fromIndex].MaxSample.Value;
            result.MinSample.Time = _data[fromIndex].MinSample.Time;
            result.MaxSample.Time = _data[fromIndex].MaxSample.Time;
            // The sum restarts at the first real entry, which discards the NaN from CreateNaN.
            result.Cnt = 1;
            result.Summ = _data[fromIndex].Average;

            for (int i = fromIndex + 1; i <= toIndex; i++)
            {
                if (_data[i].IsDiscontinuity == false)
                {
                    if (result.MinSample.Value > _data[i].MinSample.Value)
                    {
                        result.MinSample.Value = _data[i].MinSample.Value;
                        result.MinSample.Time = _data[i].MinSample.Time;
                    }
                    if (result.MaxSample.Value < _data[i].MaxSample.Value)
                    {
                        result.MaxSample.Value = _data[i].MaxSample.Value;
                        result.MaxSample.Time = _data[i].MaxSample.Time;
                    }
                    result.Cnt++;
                    result.Summ += _data[i].Average;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Packet of single time-stamped points, each carrying a minimum, a maximum and an average
    /// value.
    /// </summary>
    internal class DataPacket_DataSampleProb : DataPacketFreeTime
    {
        public List<DataSampleProb> Data;

        public DataPacket_DataSampleProb(List<DataSampleProb> data)
            : base(data.Count)
        {
            this.Data = data;
        }

        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = (fromIndex + pointsToCollectCnt - 1);
            if (toIndex >= Data.Count)
                toIndex = Data.Count - 1;

            if (fromIndex > toIndex)
                return DataRange.CreateNaN();

            DataRange result = new DataRange();
            // Each point has one time, so the span runs from the first to the last point time in
            // the window.
            result.MinTime = Data[fromIndex].Time;
            result.MaxTime = Data[toIndex].Time;

            // Piece down to the first non-discontinuity point
            while (fromIndex <= toIndex)
            {
                if (!Data[fromIndex].IsDiscontinuity)
                    break;
                fromIndex++;
            }

            if (fromIndex > toIndex)
            {
                result.MinSample.Time = result.MinTime;
                result.MaxSample.Time = result.MinTime;
                result.MaxSample.Value = float.NaN;
                result.MinSample.Value = float.NaN;
                return result;
            }

            // A point's min and max share its single time, so both extremes take that time until
            // they are replaced.
            result.MinSample.Time = result.MaxSample.Time = Data[fromIndex].Time;
            result.MinSample.Value = Data[fromIndex].ValueMin;
            result.MaxSample.Value = Data[fromIndex].ValueMax;

            for (int i = (fromIndex + 1); i <= toIndex; i++)
            {
                if (!Data[i].IsDiscontinuity)
                {
                    if (result.MinSample.Value > Data[i].ValueMin)
                    {
                        result.MinSample.Value = Data[i].ValueMin;
                        result.MinSample.Time = Data[i].Time;
                    }

                    if (result.MaxSample.Value < Data[i].ValueMax)
                    {
                        result.MaxSample.Value = Data[i].ValueMax;
                        result.MaxSample.Time = Data[i].Time;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Like GetRange, plus the average: Summ adds each real point's ValueAverage and Cnt counts
        /// those points, so the result is their plain mean; for example 1, 4 and 7 give 4.
        /// </summary>
        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt)
        {
            int toIndex = (fromIndex + pointsToCollectCnt - 1);
            if (toIndex >= Data.Count)
                toIndex = Data.Count - 1;

            if (fromIndex > toIndex)
                return DataRangeProb.CreateNaN();

            DataRangeProb result = DataRangeProb.CreateNaN();
            result.MinTime = Data[fromIndex].Time;
            result.MaxTime = Data[toIndex].Time;

            // Piece down to the first non-discontinuity point
            while (fromIndex <= toIndex)
            {
                if (!Data[fromIndex].IsDiscontinuity)
                    break;
                fromIndex++;
            }

            if (fromIndex > toIndex)
            {
                result.MinSample.Time = result.MinTime;
                result.MaxSample.Time = result.MinTime;
                result.MaxSample.Value = float.NaN;
                result.MinSample.Value = float.NaN;
                return result;
            }

            result.MinSample.Time = result.MaxSample.Time = Data[fromIndex].Time;
            result.MinSample.Value = Data[fromIndex].ValueMin;
            result.MaxSample.Value = Data[fromIndex].ValueMax;
            result.Cnt = 1;
            result.Summ = Data[fromIndex].ValueAverage;

            for (int i = (fromIndex + 1); i <= toIndex; i++)
            {
                if (!Data[i].IsDiscontinuity)
                {
                    if (result.MinSample.Value > Data[i].ValueMin)
                    {
                        result.MinSample.Value = Data[i].ValueMin;
                        result.MinSample.Time = Data[i].Time;
                    }

                    if (result.MaxSample.Value < Data[i].ValueMax)
                    {
                        result.MaxSample.Value = Data[i].ValueMax;
                        result.MaxSample.Time = Data[i].Time;
                    }
                    result.Cnt++;
                    result.Summ += Data[i].ValueAverage;
                }
            }

            return result;
        }
    }
}
