/*
 * DataRangeProb summarises a stretch of signal: its time span, the lowest and highest samples with
 * the times they occurred, and a sum and count from which Average is taken. A range is seeded from
 * one sample or from bytes, then grown with the Union overloads, which accept another range, a
 * DataSampleProb or a DataSample. A NaN Summ marks the whole range as a discontinuity; Union
 * treats such a range as empty and lets the next valid input replace its values. The byte form
 * written by GetAsByte and read by the byte constructor and by Reinit uses one fixed field order,
 * so all three must change together.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GraphComponent.Signal
{
    public struct DataRangeProb : IDataStruct
    {
        #region IDataStruct Members

        public uint SizeOf()
        { return SizeOfStatic(); }

        /// <summary>
        /// Counts the two span times, two DataSample sizes, Summ and Cnt; it has to agree with the
        /// bytes read and written below.
        /// </summary>
        public static uint SizeOfStatic()
        {
            return (2 * 8u) + //MinTime, MaxTime
                   DataSample.SizeOfStatic() * 2u + // MaxSample, MinSample
                   sizeof(float) + sizeof(uint); // summ, cnt
        }

        #endregion

        public double MinTime; // Minimum time of the diapason in Seconds
        public double MaxTime; // Maximum time of the diapason in Seconds
        public DataSample MinSample;
        public DataSample MaxSample;
        /// <summary>
        /// Sum of the averages of the merged inputs; a NaN here is exactly what IsDiscontinuity
        /// tests.
        /// </summary>
        public float Summ;
        /// <summary>
        /// Number of inputs added into Summ; after a range Union this counts ranges, not raw
        /// points.
        /// </summary>
        public uint Cnt;

        public float Average
        {
            // Float division: with Cnt at 0 the result is infinity or NaN. The sample constructors
            // and ClearToDiscontinuity set Cnt to 1, but the byte reader takes it from the buffer.
            get { return Summ / (float)Cnt; }
        }


        /// <summary>
        /// Seeds a one-point range: the span and both extremes share the sample's time, the
        /// extremes take its min and max, and Summ takes its average.
        /// </summary>
        public DataRangeProb(DataSampleProb sample)
        {
            MaxTime = MinTime = sample.Time;
            MinSample.Time = MaxSample.Time = sample.Time;
            MinSample.Value = sample.ValueMin;
            MaxSample.Value = sample.ValueMax;
            Summ = sample.ValueAverage;
            Cnt = 1;
        }
        

        public DataRangeProb(DataSample sample)
        {
            MaxTime = MinTime = sample.Time;
            MinSample.Time = MaxSample.Time = sample.Time;
            MinSample.Value = sample.Value;
            MaxSample.Value = sample.Value;
            Summ = sample.Value;
            Cnt = 1;
        }

        public DataRangeProb(byte[] buffer) : this(buffer, 0) { }

        /// <summary>
        /// Reads 48 bytes in BitConverter's native byte order: MinTime, MaxTime, MinSample.Time and
        /// MaxSample.Time, then the two sample values, Summ and Cnt. The buffer needs offset + 48
        /// bytes.
        /// </summary>
        public DataRangeProb(byte[] buffer, int offset)
        {
            MinTime = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MaxTime = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MinSample.Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MaxSample.Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MinSample.Value = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            MaxSample.Value = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            Summ = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            Cnt = BitConverter.ToUInt32(buffer, offset);
        }

        public void Reinit(byte[] buffer)
        { Reinit(buffer, 0); }


        /// <summary>
        /// Same layout as the byte constructor, but refills an existing value in place.
        /// </summary>
        public void Reinit(byte[] buffer, int offset)
        {
            MinTime = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MaxTime = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MinSample.Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MaxSample.Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            MinSample.Value = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            MaxSample.Value = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            Summ = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            Cnt = BitConverter.ToUInt32(buffer, offset);
        }

        /// <summary>
        /// Кодирует значения в массив байт, аналогичный скомпилированному проектом с Net Framework 4.0 под 64-битную платформу 
        /// </summary>
        /// <param name="buffer">Буффер для записи значений</param>
        /// <param name="offset">Смещение в буффере относительно начала</param>
        public void GetAsByte(ref byte[] buffer, int offset)
        {
            // Writes in the same field order the byte constructor reads; Array.CopyTo throws if
            // fewer than 48 bytes remain after offset.
            BitConverter.GetBytes(MinTime).CopyTo(buffer, offset);
            offset += 8;
            BitConverter.GetBytes(MaxTime).CopyTo(buffer, offset);
            offset += 8;
            BitConverter.GetBytes(MinSample.Time).CopyTo(buffer, offset);
            offset += 8;
            BitConverter.GetBytes(MaxSample.Time).CopyTo(buffer, offset);
            offset += 8;
            BitConverter.GetBytes(MinSample.Value).CopyTo(buffer, offset);
            offset += 4;
            BitConverter.GetBytes(MaxSample.Value).CopyTo(buffer, offset);
            offset += 4;
            BitConverter.GetBytes(Summ).CopyTo(buffer, offset);
            offset += 4;
            BitConverter.GetBytes(Cnt).CopyTo(buffer, offset);
        }


        public bool IsDiscontinuity
        { get { return Single.IsNaN(this.Summ); } }

        /// <summary>
        /// Built from DataSampleProb.Discontinuity, so the times are 0 rather than NaN, Summ is NaN
        /// and Cnt is 1.
        /// </summary>
        public static DataRangeProb CreateNaN()
        { return new DataRangeProb(DataSampleProb.Discontinuity); }


        /// <summary>
        /// Like CreateNaN, this leaves MinTime at 0 rather than NaN, so the NaN-time branches in
        /// the sample Union overloads do not fire for a range reset here.
        /// </summary>
        public void ClearToDiscontinuity()
        {
            MaxTime = MinTime = 0;
            MinSample = MaxSample = DataSample.Discontinuity;
            Summ = Single.NaN;
            Cnt = 1;
        }

        /// <summary>
        /// Merges another range as a single input: its Average is added once, so the result is an
        /// average of averages. Summ 10 with Cnt 2, plus a range averaging 8, gives Summ 18, Cnt 3,
        /// Average 6.
        /// </summary>
        public void Union(ref DataRangeProb range)
        {
            // A discontinuous range contributes nothing, not even to the time span.
            if (range.IsDiscontinuity)
            { return; }

            if (IsDiscontinuity)
            {
                MinTime = range.MinTime;
                MaxTime = range.MaxTime;
                MaxSample.Value = range.MaxSample.Value;
                MaxSample.Time = range.MaxSample.Time;
                MinSample.Value = range.MinSample.Value;
                MinSample.Time = range.MinSample.Time;
                Summ = range.Average;
                Cnt = 1;
            }
            else
            {
                if (MinTime > range.MinTime)
                {
                    MinTime = range.MinTime;
                }
                if (MaxTime < range.MaxTime)
                {
                    MaxTime = range.MaxTime;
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
                ++Cnt;
            }

        }

        /// <summary>
        /// Folds in one point. A discontinuity still widens MinTime and MaxTime through the tail,
        /// unless MinTime is NaN; in that case it only sets the span and returns.
        /// </summary>
        public void Union(ref DataSampleProb sample)
        {
            if (sample.IsDiscontinuity)
            {
                if (Double.IsNaN(MinTime))
                {
                    MinTime = sample.Time;
                    MaxTime = sample.Time;
                    return;
                }
            }
            else
            {
                // The first valid point after a gap replaces the extremes and restarts Summ and
                // Cnt, instead of adding to NaN.
                if (IsDiscontinuity)
                {
                    MinSample.Time = sample.Time;
                    MaxSample.Time = sample.Time;
                    MinSample.Value = sample.ValueMin;
                    MaxSample.Value = sample.ValueMax;
                    // When the range had NaN times, the first valid sample sets the bounds, Summ
                    // and Cnt, and returns.
                    if (Double.IsNaN(MinTime))
                    {
                        MinTime = sample.Time;
                        MaxTime = sample.Time;
                        Summ = sample.ValueAverage;
                        Cnt = 1;
                        return;
                    }
                    Summ = sample.ValueAverage;
                    Cnt = 1;
                }
                else
                {
                    if (MaxSample.Value < sample.ValueMax)
                    {
                        MaxSample.Value = sample.ValueMax;
                        MaxSample.Time = sample.Time;
                    }
                    if (MinSample.Value > sample.ValueMin)
                    {
                        MinSample.Value = sample.ValueMin;
                        MinSample.Time = sample.Time;
                    }
                    // Each valid point adds its own average and counts once.
                    Summ += sample.ValueAverage;
                    ++Cnt;
                }
            }

            // Time bounds use else-if: a point before MinTime is not also checked against MaxTime,
            // which is enough while MinTime <= MaxTime.
            if (MinTime > sample.Time)
            {
                MinTime = sample.Time;
            }
            else if (MaxTime < sample.Time)
            {
                MaxTime = sample.Time;
            }
            
        }

        public void Union(ref DataSample sample)
        {
            if (sample.IsDiscontinuity)
            {
                if (Double.IsNaN(MinTime))
                {
                    MinTime = sample.Time;
                    MaxTime = sample.Time;
                    return;
                }
            }
            else
            {
                if (IsDiscontinuity)
                {
                    MinSample.Time = sample.Time;
                    MaxSample.Time = sample.Time;
                    MinSample.Value = sample.Value;
                    MaxSample.Value = sample.Value;
                    if (Double.IsNaN(MinTime))
                    {
                        MinTime = sample.Time;
                        MaxTime = sample.Time;
                        Summ = sample.Value;
                        Cnt = 1;
                        return;
                    }
                    Summ = sample.Value;
                    Cnt = 1;
                }
                else
                {
                    // Else-if is enough here while MinSample.Value does not exceed
                    // MaxSample.Value: a value above the maximum cannot also be below the minimum.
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
                    ++Cnt;
                }
            }

            if (MinTime > sample.Time)
            {
                MinTime = sample.Time;
            }
            else if (MaxTime < sample.Time)
            {
                MaxTime = sample.Time;
            }
            

        }
    }
}
