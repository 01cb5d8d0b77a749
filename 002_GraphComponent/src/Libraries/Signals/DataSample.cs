/*
 * Holds one timestamped float reading and converts it to and from a 12-byte buffer image: an
 * 8-byte double time followed by a 4-byte float value, read and written through pointers at a
 * caller-given offset. Discontinuity samples carry a NaN value, and equality and time ordering are
 * built around that marker.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Libraries.Signals
{
    [DebuggerDisplay("({Time};{Value})")]
    public struct DataSample : IDataStruct
    {
        public double Time;

        public float Value;

        public static readonly DataSample Discontinuity
            = new DataSample(0.0, Single.NaN);

        public uint SizeOf() { return SizeOfStatic(); }

        /// <summary>
        /// The size is 8 bytes for the double plus 4 for the float, which matches the offsets used
        /// by the buffer constructor, Reinit and GetAsByte.
        /// </summary>
        public static uint SizeOfStatic() { return 12; }

        public DataSample(double time, float value)
        {
            Time = time;
            Value = value;
        }

        public DataSample(byte[] buffer)
            : this(buffer, 0)
        {
        }

        /// <summary>
        /// The buffer must hold at least offset + 12 bytes; with offset 4, Time comes from bytes 4
        /// to 11 and Value from bytes 12 to 15.
        /// </summary>
        public unsafe DataSample(byte[] buffer, Int32 offset)
        {
            fixed (byte* pBuffer = buffer)
            {
                Time = *(double*)(pBuffer + offset);
                offset += 8; // sizeof(double);
                Value = *(float*)(pBuffer + offset);
            }
        }

        public void Reinit(byte[] buffer)
        {
            Reinit(buffer, 0);
        }

        public void ShiftTime(double offset)
        {
            Time = Time + offset;
        }

        public unsafe void Reinit(byte[] buffer, Int32 offset)
        {
            fixed (byte* pBuffer = buffer)
            {
                Time = *(double*)(pBuffer + offset);
                offset += 8; // sizeof(double);
                Value = *(float*)(pBuffer + offset);
            }
        }

        /// <summary>
        /// Writes the same layout the buffer constructor reads, so a sample written here at an
        /// offset reads back unchanged from that offset.
        /// </summary>
        public unsafe void GetAsByte(ref byte[] buffer, Int32 offset)
        {
            fixed (byte* pBuffer = buffer)
            {
                *(double*)(pBuffer + offset) = Time;
                offset += 8; // sizeof(double);
                *(float*)(pBuffer + offset) = Value;
            }
        }

        public bool IsDiscontinuity
        {
            get
            {
                return !Check.Valid(Value);
            }
        }

        public static DataSample CreateDiscontinuity(double time)
        {
            return new DataSample(time, Single.NaN);
        }

        public void ClearToDiscontinuity()
        {
            Time = 0.0;
            Value = Single.NaN;
        }

        public static bool operator ==(DataSample a, DataSample b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(DataSample a, DataSample b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Value == other.Value is false when both values are NaN, so two NaN discontinuities at
        /// the same time match only if IsDiscontinuity holds for both.
        /// </summary>
        public bool Equals(DataSample other)
        {
            return Time == other.Time
                && (Value == other.Value
                    || (IsDiscontinuity && other.IsDiscontinuity));
        }

        public override bool Equals(Object obj)
        {
            return obj is DataSample && Equals((DataSample)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static DataSample.TimeComparer TimeCompare
            = new DataSample.TimeComparer();

        public class TimeComparer : IComparer<DataSample>
        {
            public TimeComparer()
            {
                TimeComparer unused = DataSample.TimeCompare;
            }

            /// <summary>
            /// Orders by Time alone, so samples with equal times compare as 0 whatever their
            /// values.
            /// </summary>
            public int Compare(DataSample x, DataSample y)
            {
                return x.Time.CompareTo(y.Time);
            }
        }
    }
}
