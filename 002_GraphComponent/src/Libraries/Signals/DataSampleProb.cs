/*
 * Holds one signal sample: a time stamp plus the minimum, average and maximum values over a span,
 * and converts it to and from a fixed 20-byte binary record. Value selects one of the three
 * figures by request goal. A sample whose average fails the validity check marks a gap in the
 * data, and equality treats two gaps at the same time as equal whatever their values. TimeComparer
 * orders samples by time alone, and one shared instance is exposed as TimeCompare.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Libraries.Signals
{
    /// <summary>
    /// Пример данных, его отсчёт
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("({Time};{ValueAverage};({ValueMin}-{ValueMax}))")]
    public struct DataSampleProb : IDataStruct
    {
        #region Группа расчётных возможностей над одиночным отсчётом

        #region public double Value(RequestGoal type)

        public float Value(RequestGoal type)
        {
            switch (type)
            {
                case RequestGoal.Min:
                    return ValueMin;
                case RequestGoal.Max:
                    return ValueMax;

                default:
                // Any goal other than Min or Max, including values outside the enum, falls through
                // to the average.
                case RequestGoal.Average:
                    return ValueAverage;
            }
        }
        #endregion

        #endregion
        public uint SizeOf()
        {
            return SizeOfStatic();
        }

        public static uint SizeOfStatic()
        {
            // 8 bytes of double time plus three 4-byte floats give 20, matching the layout read
            // and written below.
            return 20;
        }

        /// <summary>
        /// A single value fills min, average and max, so a plain reading acts as a span of width
        /// zero.
        /// </summary>
        public DataSampleProb(double time, float value)
            : this(time, value, value, value)
        {

        }
        public DataSampleProb(double time, float valueMin, float valueAver, float valueMax)
        {
            ValueMin = valueMin;
            ValueAverage = valueAver;
            ValueMax = valueMax;
            Time = time;
        }
        /// <summary>
        /// Выделяет из буфера
        /// 
        /// Структура пакета:
        /// double - время 8 байт
        /// float - минимум 4 байта
        /// float - значение 4 байта
        /// float - Максиму 4 байта
        /// </summary>
        /// <param name="buffer"></param>
        public DataSampleProb(byte[] buffer)
            : this(buffer, 0)
        {
        }
        /// <summary>
        /// Reads the record at offset as time, then min at +8, average at +12, max at +16; the
        /// buffer needs at least offset+20 bytes, and byte order is the machine's own, as
        /// BitConverter uses it.
        /// </summary>
        public DataSampleProb(byte[] buffer, int offset)
        {
            Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            ValueMin = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            ValueAverage = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            ValueMax = BitConverter.ToSingle(buffer, offset);
        }
        public void Reinit(byte[] buffer)
        {
            Reinit(buffer, 0);
        }
        /// <summary>
        /// This struct is mutable, so ShiftTime and Reinit change only the variable they are called
        /// on; calling them on a copy taken from a collection leaves the stored sample unchanged.
        /// </summary>
        public void ShiftTime(double offset)
        {
            Time += offset;
        }
        /// <summary>
        /// Same field order and offsets as the buffer constructor, but overwrites an existing
        /// sample in place.
        /// </summary>
        public void Reinit(byte[] buffer, int offset)
        {
            Time = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            ValueMin = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            ValueAverage = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            ValueMax = BitConverter.ToSingle(buffer, offset);
        }


        /// <summary>
        /// Writes the same 20-byte layout into an existing buffer, which must already hold
        /// offset+20 bytes; the array is not resized or replaced.
        /// </summary>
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
        #region Group Discontinuity

        /// <summary>
        /// Отсчёт AverageValue=NaN / признак разрыва данных
        /// </summary>
        public bool IsDiscontinuity
        {
            // Only the average is checked, so a sample with valid average but NaN min or max does
            // not count as a gap.
            get { return !Check.Valid(ValueAverage); }
        }
        /// <summary>
        /// Отсчёт AverageValue=NaN / признак разрыва данных
        /// </summary>
        public static DataSampleProb Discontinuity { get { return new DataSampleProb(0, float.NaN); } }
        /// <summary>
        /// Отсчёт AverageValue=NaN / признак разрыва данных
        /// </summary>
        /// <param name="time"></param>
        public static DataSampleProb CreateDiscontinuity(double time)
        {
            return new DataSampleProb(time, float.NaN);
        }
        /// <summary>
        /// Приводит значение отсчёта к прерыванию
        /// время обнуляется - значения NaN
        /// </summary>
        public void ClearToDiscontinuity()
        {
            // Time is reset to 0 as well, so the result equals Discontinuity rather than a gap at
            // the old time.
            ValueMin = ValueMax = ValueAverage = float.NaN;
            Time = 0;
        }
        #endregion

        public static bool operator ==(DataSampleProb a, DataSampleProb b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(DataSampleProb a, DataSampleProb b)
        {
            return !(a == b);
        }

        public bool Equals(DataSampleProb other)
        {
            // NaN never equals NaN, so the gap clause is what lets two gaps match:
            // CreateDiscontinuity(5) equals CreateDiscontinuity(5), but not
            // CreateDiscontinuity(6), because time must always match exactly.
            return Time == other.Time && ((ValueAverage == other.ValueAverage && ValueMin == other.ValueMin && ValueMax == other.ValueMax)
                    || (IsDiscontinuity && other.IsDiscontinuity));
        }
        public override bool Equals(object obj)
        {
            return obj is DataSampleProb && Equals((DataSampleProb)obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public class TimeComparer : System.Collections.Generic.IComparer<Libraries.Signals.DataSampleProb>
        {
            public TimeComparer()
            {
                if (Libraries.Signals.DataSampleProb.TimeCompare == null)
                { }
            }
            #region IComparer<DataSample> Members

            public int Compare(Libraries.Signals.DataSampleProb x, Libraries.Signals.DataSampleProb y)
            {
                // Values are ignored, so samples with equal times compare as 0 regardless of their
                // values.
                return x.Time.CompareTo(y.Time);
            }

            #endregion
        }
        public static TimeComparer TimeCompare = new TimeComparer();

        public double Time;
        /// <summary>Минимальное значение на участке отсчётов данных</summary>
        public float ValueMin;
        /// <summary>Конкретное значение на участке отсчётов данных</summary>
        public float ValueAverage;
        /// <summary>Максимальное значение на участке отсчётов данных</summary>
        public float ValueMax;
    }
}
