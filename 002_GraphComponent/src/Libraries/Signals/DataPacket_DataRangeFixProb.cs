/*
 * Holds a list of ranges that were already aggregated at a fixed step, and folds any window of
 * them into one DataRangeFixProb. GetRange clips the window to the end of the list and skips
 * discontinuity entries. The first valid entry seeds the result, and each later entry widens the
 * min and max and adds its average to Summ.
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
   internal class DataPacket_DataRangeFixProb : DataPacketFixedFreq
   {
      List<DataRangeFixProb> _data;

      /// <summary>
      /// The base is told that the first point of this packet has global index 0.
      /// </summary>
      public DataPacket_DataRangeFixProb(double startTime, double dT, List<DataRangeFixProb> data)
         : base(data.Count, startTime, dT, 0)
      {
         _data = data;
      }

      public override DataRangeFixProb GetRange(int fromIndex, int pointsToCollectCnt)
      {
         // The end index is inclusive. For example, fromIndex 3 with 4 points gives toIndex 6,
         // which is cut back to the last element when the list is shorter.
         int toIndex = fromIndex + pointsToCollectCnt - 1;
         if (toIndex >= _data.Count) toIndex = _data.Count - 1;
         if (fromIndex > toIndex) return DataRangeFixProb.CreateNaN();
         #region найдем первый не дискретный, если нет - возвр. nan
         DataRangeFixProb rez = DataRangeFixProb.CreateNaN();
         // This loop moves fromIndex past the leading discontinuities. If none of the entries is
         // valid, the NaN result below is returned.
         for (; fromIndex <= toIndex; fromIndex++)
            if (!_data[fromIndex].IsDiscontinuity) break;
         if (fromIndex > toIndex)
         {
            rez.MinSample.Value = float.NaN;
            rez.MaxSample.Value = float.NaN;
            rez.MinSample.Time = double.NaN;
            rez.MaxSample.Time = double.NaN;
            return rez;
         }
         #endregion
         rez.MinSample.Value = _data[fromIndex].MinSample.Value;
         rez.MaxSample.Value = _data[fromIndex].MaxSample.Value;
         rez.MinSample.Time = _data[fromIndex].MinSample.Time;
         rez.MaxSample.Time = _data[fromIndex].MaxSample.Time;
         rez.Cnt = 1;
         // Summ adds up each entry's Average, not its Summ. The final Average is therefore the
         // mean of the per-entry averages, whatever number of points each entry covered.
         rez.Summ = _data[fromIndex].Average;

         for (int i = fromIndex + 1; i <= toIndex; i++)
         {
            if (_data[i].IsDiscontinuity) continue;
            if (rez.MinSample.Value > _data[i].MinSample.Value)
            {
               rez.MinSample.Value = _data[i].MinSample.Value;
               rez.MinSample.Time = _data[i].MinSample.Time;
            }
            if (rez.MaxSample.Value < _data[i].MaxSample.Value)
            {
               rez.MaxSample.Value = _data[i].MaxSample.Value;
               rez.MaxSample.Time = _data[i].MaxSample.Time;
            }
            rez.Cnt++;
            rez.Summ += _data[i].Average;
         }
         return rez;
      }
   }
}
