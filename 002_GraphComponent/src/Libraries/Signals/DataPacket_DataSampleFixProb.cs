/*
 * Holds fixed-step samples, each with a min, an average and a max, and folds a window of them into
 * one DataRangeFixProb. The samples carry no times. The times of the extreme points are rebuilt
 * from their positions as StartTime + dT * (index + indexOfFirstPointInPacket).
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
   internal class DataPacket_DataSampleFixProb : DataPacketFixedFreq
   {
      public List<DataSampleFixProb> _data;

      /// <summary>
      /// indexOfFirstPointInPacket is the global index of _data[0]. It is added to every local
      /// index when times are rebuilt.
      /// </summary>
      public DataPacket_DataSampleFixProb(double startTime, double dT, long indexOfFirstPointInPacket,
         List<DataSampleFixProb> data)
         : base(data.Count, startTime, dT, indexOfFirstPointInPacket)
      {
         _data = data;
      }

      public override DataRangeFixProb GetRange(int fromIndex, int pointsToCollectCnt)
      {
         int toIndex = fromIndex + pointsToCollectCnt - 1;
         if (toIndex >= _data.Count) toIndex = _data.Count - 1;
         if (fromIndex > toIndex) return DataRangeFixProb.CreateNaN();
         #region найдем первый не дискретный, если нет - возвр. nan
         DataRangeFixProb rez = DataRangeFixProb.CreateNaN();
         for (; fromIndex <= toIndex; fromIndex++)
            if (!_data[fromIndex].IsDiscontinuity) break;
         if (fromIndex > toIndex)
         {
            // When no sample is valid, fromIndex has already run to toIndex + 1, so both times
            // point just past the window. For example, StartTime 0, dT 0.5, offset 10 and toIndex
            // 3 give (4 + 10) * 0.5 = 7.
            rez.MinSample.Time = rez.MaxSample.Time = StartTime + dT * (fromIndex + indexOfFirstPointInPacket);
            rez.MaxSample.Value = float.NaN;
            rez.MinSample.Value = float.NaN;
            return rez;
         }
         #endregion
         // The loop tracks the indexes of the extremes and turns them into times only once, after
         // it ends.
         int tMin = fromIndex;
         int tMax = fromIndex;
         rez.MinSample.Value = _data[fromIndex].ValueMin;
         rez.MaxSample.Value = _data[fromIndex].ValueMax;
         rez.Cnt = 1;
         rez.Summ = _data[fromIndex].ValueAverage;

         for (int i = fromIndex + 1; i <= toIndex; i++)
         {
            if (_data[i].IsDiscontinuity) continue;
            if (rez.MinSample.Value > _data[i].ValueMin)
            {
               rez.MinSample.Value = _data[i].ValueMin;
               tMin = i;
            }
            if (rez.MaxSample.Value < _data[i].ValueMax)
            {
               rez.MaxSample.Value = _data[i].ValueMax;
               tMax = i;
            }
            rez.Cnt++;
            rez.Summ += _data[i].ValueAverage;
         }
         rez.MinSample.Time = StartTime + dT * (tMin + indexOfFirstPointInPacket);
         rez.MaxSample.Time = StartTime + dT * (tMax + indexOfFirstPointInPacket);
         return rez;
      }
   }
}
