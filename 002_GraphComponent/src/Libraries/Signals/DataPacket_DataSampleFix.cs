/*
 * Packages a run of consecutive fixed-rate samples together with the signal's start time, its step
 * and the signal-wide index of the packet's first sample, and answers range queries over that run.
 * GetRange clamps the requested window to the list and skips samples flagged as discontinuities.
 * It reports the smallest and largest valid values with their times, plus the count and sum of the
 * valid values. Times come from each sample's position in the whole signal, not its position in
 * the packet.
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals {
    class DataPacket_DataSampleFix : DataPacketFixedFreq {
        public List<DataSampleFix> _data;

        public DataPacket_DataSampleFix(double startTime, double dT, long indexOfFirstPointInPacket, List<DataSampleFix> data)
            : base(data.Count, startTime, dT, indexOfFirstPointInPacket) {
            _data = data;
        }

        public override DataRangeFixProb GetRange(int fromIndex, int pointsToCollectCnt) {
            // The window end is clamped to the last element: fromIndex 2 with 5 points over 4
            // elements gives 6, which becomes 3.
            int MaxIndex = fromIndex + pointsToCollectCnt - 1;
            if (MaxIndex >= _data.Count)
                MaxIndex = _data.Count - 1;
            if (fromIndex > MaxIndex)
                return DataRangeFixProb.CreateNaN();

            DataRangeFixProb R = DataRangeFixProb.CreateNaN();

            //search first valid value
            for (; fromIndex <= MaxIndex; fromIndex++)
                if (!_data[fromIndex].IsDiscontinuity)
                    break;

            // Every sample in the window is a discontinuity, so both times point one step past the
            // window and both values are NaN.
            if (fromIndex > MaxIndex) {
                R.MinSample.Time = R.MaxSample.Time = StartTime + dT * (fromIndex + indexOfFirstPointInPacket);
                R.MaxSample.Value = R.MinSample.Value = float.NaN;
                return R;
            }
            int MinIndex = fromIndex;
            int MaxOut = fromIndex;
            R.MinSample.Value = _data[fromIndex].Value;
            R.MaxSample.Value = _data[fromIndex].Value;
            R.Cnt = 1;
            R.Summ = _data[fromIndex].Value;

            for (int i = fromIndex + 1; i <= MaxIndex; i++)
                if (!_data[i].IsDiscontinuity) {
                    // A value that lowers the minimum cannot also exceed the maximum, because both
                    // start from the same first valid value.
                    if (R.MinSample.Value > _data[i].Value) {
                        R.MinSample.Value = _data[i].Value;
                        MinIndex = i;
                    } else if (R.MaxSample.Value < _data[i].Value) {
                        R.MaxSample.Value = _data[i].Value;
                        MaxOut = i;
                    }
                    ++R.Cnt;
                    R.Summ += _data[i].Value;
                }

            // Time is StartTime + dT × (position in packet + signal index of the packet's first
            // point); for example, start 0, dT 0.5 and position 3 in a packet starting at 100 give
            // 51.5.
            R.MinSample.Time = StartTime + dT * (MinIndex + indexOfFirstPointInPacket);
            R.MaxSample.Time = StartTime + dT * (MaxOut + indexOfFirstPointInPacket);

            return R;
        }
    }
}
