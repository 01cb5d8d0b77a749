/*
 * Holds the aggregate of a run of signal points: the overall time span, the lowest and highest
 * samples with their times, and a running sum and count whose quotient is the average. It is built
 * from one DataSample or DataSampleProb, grown by the three Union overloads, and converted to and
 * from a flat byte buffer at a given offset. A NaN Summ marks the value as a discontinuity. The
 * Union methods treat such a value as empty and restart it from the first real input, while
 * discontinuity samples can still set or widen the time span.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Libraries.Signals
{
    public struct DataRangeProb : IDataStruct
    {
        /// <summary>
        /// Time span covered, including the times of discontinuity samples passed to Union; NaN
        /// after ClearToDiscontinuity means the span is not set yet.
        /// </summary>
        public double MinTime;

        public double MaxTime;

        public DataSample MinSample;

        public DataSample MaxSample;

        /// <summary>
        /// Sum of the averages or plain values added so far; NaN here marks the whole range as a
        /// discontinuity.
        /// </summary>
        public float Summ;

        public uint Cnt;

        /// <summary>
        /// Mean of the added terms, for example Summ 12 and Cnt 3 give 4.
        /// </summary>
        public float Average { get { return Summ / Cnt; } }

        public uint SizeOf() { return DataRangeProb.SizeOfStatic(); }

        public static uint SizeOfStatic()
        {
            return 8 * 2 + DataSample.SizeOfStatic() * 2 + 4 + 4; // No pads, direct sum
        }

        public DataRangeProb(DataSampleProb sample)
        {
            // A single probability sample gives a range of zero width: both extreme samples sit at
            // its time and carry its min and max, and its average starts the sum.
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

        public DataRangeProb(byte[] buffer)
            : this(buffer, 0)
        {
        }

        /// <summary>
        /// Reads MinTime, MaxTime, MinSample.Time and MaxSample.Time as doubles, then
        /// MinSample.Value, MaxSample.Value and Summ as floats and Cnt as uint, in BitConverter's
        /// byte order on this machine. The buffer needs 48 bytes from offset, or BitConverter
        /// throws.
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
        {
            Reinit(buffer, 0);
        }

        /// <summary>
        /// Same decoding as the buffer constructor, but overwrites an existing value in place.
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
        /// Writes the fields in the order the buffer constructor and Reinit read them; the buffer
        /// is not resized, so it must hold 48 bytes from offset.
        /// </summary>
        public void GetAsByte(ref byte[] buffer, int offset)
        {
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

        /// <summary>
        /// Only Summ decides this, so bounds and times may hold real values while the range still
        /// counts as empty.
        /// </summary>
        public bool IsDiscontinuity { get { return float.IsNaN(Summ); } }

        public static DataRangeProb CreateNaN()
        {
            return new DataRangeProb(DataSampleProb.Discontinuity);
        }

        /// <summary>
        /// Cnt is left at 1, and the NaN times let the next Union take its time span from the
        /// incoming sample.
        /// </summary>
        public void ClearToDiscontinuity()
        {
            MaxTime = MinTime = double.NaN;
            MinSample = MaxSample = DataSample.Discontinuity;
            Summ = float.NaN;
            Cnt = 1;
        }

        /// <summary>
        /// Merges another range, and an empty incoming range changes nothing. Each merged range
        /// adds its Average as one term, so averages are not weighted by Cnt: Summ 2 and Cnt 1
        /// merged with Summ 30 and Cnt 3 (average 10) give Summ 12 and Cnt 2, average 6.
        /// </summary>
        public void Union(ref DataRangeProb range)
        {
            if (range.IsDiscontinuity)
                return;
            if (IsDiscontinuity) // Если Мы еще пусты - возьмём информацию о границах из входящего параметра и уйдём
            {
                MinTime = range.MinTime;
                MaxTime = range.MaxTime;
                MaxSample.Value = range.MaxSample.Value;
                MaxSample.Time = range.MaxSample.Time;
                MinSample.Value = range.MinSample.Value;
                MinSample.Time = range.MinSample.Time;
                Summ = range.Average;
                Cnt = 1;
                return;
            }

            // Each extreme value is replaced together with its time, so it keeps the time at which
            // it occurred.
            if (MinTime > range.MinTime)
                MinTime = range.MinTime;
            if (MaxTime < range.MaxTime)
                MaxTime = range.MaxTime;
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
        /// Adds one probability sample. A real sample either restarts an empty range or extends its
        /// extremes and sum, and in both cases the code then falls through to widen the time span.
        /// A discontinuity sample adds no value, but it sets the time span when none is set yet and
        /// widens it otherwise.
        /// </summary>
        public void Union(ref DataSampleProb sample)
        {
            if (sample.IsDiscontinuity == false)
            {
                if (IsDiscontinuity)
                {
                    MinSample.Time = sample.Time;
                    MaxSample.Time = sample.Time;
                    MinSample.Value = sample.ValueMin;
                    MaxSample.Value = sample.ValueMax;
                    // A NaN MinTime means the time span is still unset; the span is taken from the
                    // sample. Otherwise the span is kept. In both cases the average is restarted
                    // from this first real value.
                    if (double.IsNaN(MinTime))
                    {
                        MinTime = sample.Time;
                        MaxTime = sample.Time;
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
                    Summ += sample.ValueAverage;
                    Cnt++;
                }
            }
            else if (double.IsNaN(MinTime))
            {
                MinTime = sample.Time;
                MaxTime = sample.Time;
                return;
            }

            // Widens the span by the sample time; MaxTime is checked only when the time is not
            // below MinTime.
            if (MinTime > sample.Time)
                MinTime = sample.Time;
            else if (MaxTime < sample.Time)
                MaxTime = sample.Time;
        }

        /// <summary>
        /// Same flow as the DataSampleProb overload, with the single Value used as the min, the max
        /// and the average term.
        /// </summary>
        public void Union(ref DataSample sample)
        {
            if (sample.IsDiscontinuity == false)
            {
                if (IsDiscontinuity)
                {
                    MinSample.Time = sample.Time;
                    MaxSample.Time = sample.Time;
                    MinSample.Value = sample.Value;
                    MaxSample.Value = sample.Value;
                    if (double.IsNaN(MinTime))
                    {
                        MinTime = sample.Time;
                        MaxTime = sample.Time;
                    }
                    Summ = sample.Value;
                    Cnt = 1;
                }
                else
                {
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
            else if (double.IsNaN(MinTime))
            {
                MinTime = sample.Time;
                MaxTime = sample.Time;
                return;
            }

            if (MinTime > sample.Time)
                MinTime = sample.Time;
            else if (MaxTime < sample.Time)
                MaxTime = sample.Time;
        }
    }
}
