/*
 * Aggregates a run of points into the lowest and highest samples with their times, plus a running
 * sum and count whose ratio is the average. A range is built from a single sample, widened through
 * the Union overloads, written to and read from a flat byte layout, and turned into graph samples
 * for drawing. A NaN Summ marks the whole range as a discontinuity. Every Union treats such a
 * range as empty and replaces it with its first valid input.
 */
using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
   public struct DataRangeFixProb : IDataStruct
   {
      public DataSample MinSample;
      public DataSample MaxSample;
      public float Summ;
      public UInt32 Cnt;
      /// <summary>
      /// The mean of the accumulated values. For example, Summ 6 with Cnt 3 gives 2.
      /// </summary>
      public float Average { get { return Summ / Cnt; } }

      public UInt32 SizeOf() { return SizeOfStatic(); }
      /// <summary>
      /// The declared record size: two DataSample sizes plus 4 bytes each for Summ and Cnt.
      /// </summary>
      public static UInt32 SizeOfStatic() { return (DataSample.SizeOfStatic() * 2) + 4 + 4; }

      /// <summary>
      /// Seeds a one-point range at the given time. When the sample's average is NaN, the result is
      /// a discontinuity, which is how CreateNaN builds its value.
      /// </summary>
      public DataRangeFixProb(double time, DataSampleFixProb sample)
      {
         this.MinSample.Time = this.MaxSample.Time = time;
         this.MinSample.Value = sample.ValueMin;
         this.MaxSample.Value = sample.ValueMax;
         this.Summ = sample.ValueAverage;
         this.Cnt = 1;
      }
      public DataRangeFixProb(double time, DataSampleFix sample)
      {
         this.MinSample.Time = this.MaxSample.Time = time;
         this.MinSample.Value = sample.Value;
         this.MaxSample.Value = sample.Value;
         this.Summ = sample.Value;
         this.Cnt = 1;
      }
      public DataRangeFixProb(byte[] buffer) : this(buffer, 0) { }
      /// <summary>
      /// Decodes the layout that GetAsByte writes: both times as doubles, then min, max and Summ as
      /// floats, then Cnt as a UInt32. That is 32 bytes starting at offset.
      /// </summary>
      public DataRangeFixProb(byte[] buffer, int offset)
      {
         MinSample.Time = BitConverter.ToDouble(buffer, offset); offset += sizeof(double);
         MaxSample.Time = BitConverter.ToDouble(buffer, offset); offset += sizeof(double);
         MinSample.Value = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         MaxSample.Value = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         Summ = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         Cnt = BitConverter.ToUInt32(buffer, offset);
      }
      public void Reinit(byte[] buffer) { Reinit(buffer, 0); }
      /// <summary>
      /// Does the same decoding as the buffer constructor, but overwrites this existing value in
      /// place.
      /// </summary>
      public void Reinit(byte[] buffer, int offset)
      {
         MinSample.Time = BitConverter.ToDouble(buffer, offset); offset += sizeof(double);
         MaxSample.Time = BitConverter.ToDouble(buffer, offset); offset += sizeof(double);
         MinSample.Value = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         MaxSample.Value = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         Summ = BitConverter.ToSingle(buffer, offset); offset += sizeof(float);
         Cnt = BitConverter.ToUInt32(buffer, offset);
      }
      /// <summary>
      /// Writes the fields in the order the buffer constructor and Reinit read them. The buffer
      /// must have 32 bytes free from offset.
      /// </summary>
      public void GetAsByte(ref byte[] buffer, int offset)
      {
         BitConverter.GetBytes(MinSample.Time).CopyTo(buffer, offset); offset += sizeof(double);
         BitConverter.GetBytes(MaxSample.Time).CopyTo(buffer, offset); offset += sizeof(double);
         BitConverter.GetBytes(MinSample.Value).CopyTo(buffer, offset); offset += sizeof(float);
         BitConverter.GetBytes(MaxSample.Value).CopyTo(buffer, offset); offset += sizeof(float);
         BitConverter.GetBytes(Summ).CopyTo(buffer, offset); offset += sizeof(float);
         BitConverter.GetBytes(Cnt).CopyTo(buffer, offset);
      }


      /// <summary>
      /// Only Summ decides whether the range is a discontinuity. CreateNaN and ClearToDiscontinuity
      /// both depend on setting it to NaN.
      /// </summary>
      public bool IsDiscontinuity { get { return float.IsNaN(Summ); } }
      public static DataRangeFixProb CreateNaN()
      {
         return new DataRangeFixProb(double.NaN, DataSampleFixProb.Discontinuity);
      }
      public void ClearToDiscontinuity()
      {
         MinSample = MaxSample = DataSample.Discontinuity;
         Summ = float.NaN;
         Cnt = 1;
      }
      public GraphSample CreateGraphSample(int screen_x)
      {
         return new GraphSample(screen_x, new PointD(MinSample.Time, MinSample.Value), new PointD(MaxSample.Time, MaxSample.Value));
      }
      public GraphSampleProb CreateGraphSampleProb(int screen_x, bool multiPoint)
      {
         // The average and the multiPoint flag go into the graph sample together with both
         // extremes.
         return new GraphSampleProb(screen_x, new PointD(MinSample.Time, MinSample.Value), new PointD(MaxSample.Time, MaxSample.Value), Average, multiPoint);
      }

      /// <summary>
      /// Merges another range. Each extreme is compared by value and keeps its own time. Summ gains
      /// only the other range's Average, and Cnt grows by one. For example, starting from a
      /// discontinuity, merging ranges with averages 2 and 6 gives Summ 8, Cnt 2 and Average 4,
      /// whatever their own counts were.
      /// </summary>
      public void Union(ref DataRangeFixProb range)
      {
         if (range.IsDiscontinuity) return;
         // An empty target takes on the incoming range, reduced to its Average with Cnt 1.
         if (this.IsDiscontinuity)
         {
            MaxSample.Value = range.MaxSample.Value;
            MaxSample.Time = range.MaxSample.Time;
            MinSample.Value = range.MinSample.Value;
            MinSample.Time = range.MinSample.Time;
            Summ = range.Average;
            Cnt = 1;
            return;
         }
         if (MaxSample.Value < range.MaxSample.Value)
         {
            MaxSample.Value = range.MaxSample.Value;
            MaxSample.Time = range.MaxSample.Time;
         }
         if (MinSample.Value > range.MinSample.Value)
         {
            MinSample.Value = range.MinSample.Value;
            MinSample.Time = range.MinSample.Time;
         }
         Summ += range.Average;
         Cnt++;
      }
      /// <summary>
      /// Folds in one fixed-step sample at the given time. Min and max are checked separately
      /// because the sample has its own distinct ValueMin and ValueMax.
      /// </summary>
      public void Union(double time, ref DataSampleFixProb sample)
      {
         if (sample.IsDiscontinuity) return;
         if (this.IsDiscontinuity)
         {
            MinSample.Time = time;
            MaxSample.Time = time;
            MinSample.Value = sample.ValueMin;
            MaxSample.Value = sample.ValueMax;
            this.Summ = sample.ValueAverage;
            Cnt = 1;
            return;
         }
         if (MaxSample.Value < sample.ValueMax)
         {
            MaxSample.Value = sample.ValueMax;
            MaxSample.Time = time;
         }
         if (MinSample.Value > sample.ValueMin)
         {
            MinSample.Value = sample.ValueMin;
            MinSample.Time = time;
         }
         Summ += sample.ValueAverage;
         Cnt++;
      }
      public void Union(double time, ref DataSampleFix sample)
      {
         if (sample.IsDiscontinuity) return;
         if (this.IsDiscontinuity)
         {
            MinSample.Time = time;
            MaxSample.Time = time;
            MinSample.Value = sample.Value;
            MaxSample.Value = sample.Value;
            this.Summ = sample.Value;
            Cnt = 1;
            return;
         }
         // Since min never exceeds max, one value can only move one bound, hence the else-if. For
         // example, with min 1 and max 5, the value 7 replaces the max and the value 0 replaces
         // the min.
         if (MaxSample.Value < sample.Value)
         {
            MaxSample.Value = sample.Value;
            MaxSample.Time = time;
         }
         else if (MinSample.Value > sample.Value)
         {
            MinSample.Value = sample.Value;
            MinSample.Time = time;
         }
         Summ += sample.Value;
         Cnt++;
      }
      /// <summary>
      /// Works like the DataSampleFix overload, except that the time is taken from the sample
      /// itself.
      /// </summary>
      public void Union(ref DataSample sample)
      {
         if (sample.IsDiscontinuity) return;
         if (this.IsDiscontinuity)
         {
            MinSample.Time = sample.Time;
            MaxSample.Time = sample.Time;
            MinSample.Value = sample.Value;
            MaxSample.Value = sample.Value;
            this.Summ = sample.Value;
            Cnt = 1;
            return;
         }
         if (MaxSample.Value < sample.Value)
         {
            MaxSample.Value = sample.Value;
            MaxSample.Time = sample.Time;
         }
         else if (MinSample.Value > sample.Value)
         {
            MinSample.Value = sample.Value;
            MinSample.Time = sample.Time;
         }
         Summ += sample.Value;
         Cnt++;
      }
   }
}
