/*
 * DataSampleProb is one time-stamped point carrying a minimum, an average and a maximum value. It
 * is stored and read back as 20 bytes: Time as a double, then ValueMin, ValueAverage and ValueMax
 * as floats. Value picks one of the three by request goal, and TimeComparer orders points by Time.
 * A point whose average fails Check.Valid counts as a discontinuity, which the range types skip.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GraphComponent.Signal
{
    [System.Diagnostics.DebuggerDisplay("({Time};{ValueAverage};({ValueMin}-{ValueMax}))")]
    public struct DataSampleProb : IDataStruct
    {
        /// <summary>
        /// 8 bytes of Time plus three 4-byte floats, matching the byte reader and writer below.
        /// </summary>
        const uint _sizeOf = 20u;

        public double Time;
        public float ValueMin;
        public float ValueAverage;
        public float ValueMax;
        
        public uint SizeOf()
        { return SizeOfStatic(); }

        public static uint SizeOfStatic()
        { return _sizeOf; }
        
        /*
        struct {
            double Time
            float Min, Aver, Max
        };
        */

        public float Value(RequestGoal type)
        {
            // Any goal other than Min or Max falls through to the average.
            switch ( type )
            { 
                case RequestGoal.Min:
                    {
                        return ValueMin;
                    }
                case RequestGoal.Max:
                    {
                        return ValueMax;
                    }
                default:
                    {
                        return ValueAverage;
                    }
            }
        }

        /// <summary>
        /// Дополнительная сортировка по времени
        /// </summary>
        public class TimeComparer : IComparer<DataSampleProb>
        {
            public TimeComparer()
            { }

            public int Compare(DataSampleProb x, DataSampleProb y)
            {
                // Double.CompareTo sorts NaN times before all numbers, so the ordering stays
                // consistent.
                return x.Time.CompareTo(y.Time);
            }
        }
        /// <summary>
        /// One shared comparer instance; the comparer keeps no state.
        /// </summary>
        public static TimeComparer TimeCompare = new TimeComparer();
        

        /// <summary>
        /// A plain value becomes a point whose min, average and max are all equal.
        /// </summary>
        public DataSampleProb(double time, float value)
            : this(time, value, value, value)
        {}


        public DataSampleProb(double time, float valueMin, float valueAver, float valueMax)
        {
            this.ValueMin = valueMin;
            this.ValueAverage = valueAver;
            this.ValueMax = valueMax;
            this.Time = time;
        }

        public DataSampleProb(byte[] buffer):this (buffer, 0)
        {}

        /// <summary>
        /// Needs offset + 20 bytes; values are read in the platform's byte order through
        /// BitConverter.
        /// </summary>
        public DataSampleProb(byte[] buffer, int offset)
        {
            this.Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            this.ValueMin = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            this.ValueAverage = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            this.ValueMax = BitConverter.ToSingle(buffer, offset);
        }

        public void Reinit(byte[] buffer)
        { Reinit(buffer, 0); }

        public void ShiftTime(double offset)
        { Time += offset; }

        public void Reinit(byte[] buffer, int offset)
        {
            this.Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            this.ValueMin = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            this.ValueAverage = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            this.ValueMax = BitConverter.ToSingle(buffer, offset);
        }

        public void GetAsByte(ref byte[] buffer, int offset)
        {
            BitConverter.GetBytes(Time).CopyTo(buffer, offset);
            offset += 8;
            BitConverter.GetBytes(ValueMin).CopyTo(buffer, offset);
            offset += 4;
            BitConverter.GetBytes(ValueAverage).CopyTo(buffer, offset);
            offset += 4;
            BitConverter.GetBytes(ValueMax).CopyTo(buffer, offset);
        }


        public bool IsDiscontinuity
        {
            // Only the average is tested; the min and max of a gap may hold any value.
            get { return !Check.Valid(ValueAverage); }
        }

        public static DataSampleProb Discontinuity
        {
            // Time 0 with all three values NaN; DataRangeProb.CreateNaN is built from this.
            get { return new DataSampleProb(0,Single.NaN); }
        }

                
        public void ClearToDiscontinuity()
        {
            ValueMin = ValueMax = ValueAverage = Single.NaN;
            Time = 0.0d;
        }


    }
}
