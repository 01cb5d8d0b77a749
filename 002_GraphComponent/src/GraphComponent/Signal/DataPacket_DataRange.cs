/*
 * Reduces a slice of stored DataRange entries to one summary DataRange. The time bounds come from
 * the first and last entries of the slice, and the minimum and maximum samples come only from
 * entries not marked as discontinuities. A probability summary cannot be built from these entries,
 * so that request throws.
 */
using System.Collections.Generic;

namespace GraphComponent.Signal {
    // DataPacket connected with List of DataRanges
    internal class DataPacket_DataRange : DataPacketFreeTime {
        //List of data ranges (stored in signal file)
        private readonly List<DataRange> _data;

        /// <summary>
        /// The entry count is handed to the base class. The list reference itself is kept, so
        /// GetRange reads whatever the list holds at call time.
        /// </summary>
        public DataPacket_DataRange(List<DataRange> data)
            : base(data.Count) {
            _data = data;
        }

        public override DataRange GetRange(int fromIndex, int pointsToCollectCnt) {
            // The end index is inclusive and clamped to the last entry. For example, with 5
            // entries, fromIndex 3 and count 4 give toIndex 6, which is clamped to 4; fromIndex 5
            // would give a NaN range.
            int toIndex = fromIndex + pointsToCollectCnt - 1;
            if (toIndex >= _data.Count)
                toIndex = _data.Count - 1;
            if (fromIndex > toIndex)
                return DataRange.CreateNaN();

            DataRange res = new DataRange();

            // find first and last samples in the given range
            res.MinTime = _data[fromIndex].MinTime;
            res.MaxTime = _data[toIndex].MaxTime;

            // find first valid point
            for (; fromIndex <= toIndex; fromIndex++) {
                if (_data[fromIndex].IsDiscontinuity == false)
                    break;
            }
            // MinTime and MaxTime are already set at this point, so an all-discontinuous slice
            // still reports its time span, with both samples NaN and placed at MinTime.
            if (fromIndex > toIndex) {
                // all samples discontinuous!
                res.MinSample.Value = res.MaxSample.Value = float.NaN;
                res.MinSample.Time = res.MaxSample.Time = res.MinTime;
                return res;
            }

            res.MinSample.Value = _data[fromIndex].MinSample.Value;
            res.MaxSample.Value = _data[fromIndex].MaxSample.Value;
            res.MinSample.Time = _data[fromIndex].MinSample.Time;
            res.MaxSample.Time = _data[fromIndex].MaxSample.Time;

            // find min/max across whole range
            for (int i = fromIndex + 1; i <= toIndex; i++) {
                if (_data[i].IsDiscontinuity == false) {
                    if (res.MinSample.Value > _data[i].MinSample.Value) {
                        res.MinSample.Value = _data[i].MinSample.Value;
                        res.MinSample.Time = _data[i].MinSample.Time;
                    }
                    if (res.MaxSample.Value < _data[i].MaxSample.Value) {
                        res.MaxSample.Value = _data[i].MaxSample.Value;
                        res.MaxSample.Time = _data[i].MaxSample.Time;
                    }
                }
            }

            return res;
        }

        public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt) {
            throw new System.Exception("GetRangeProb couldn't be called from DataRange - not enough information to process");
        }
    }
}
