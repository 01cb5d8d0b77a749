#region

using System;

#endregion

namespace Libraries.Signals
{
    /// <summary>
    /// In fact object is a couple of chained points, which gives an impression of continuous line.
    /// Vertical strokes considered to be discontinuous.
    /// </summary>
    public struct DataRange : IDataStruct
    {
        /// <summary>Начало временного интервала.</summary>
        public double MinTime;
        /// <summary>Конец временного интервала.</summary>
        public double MaxTime;
        /// <summary>Точка с минимальным значением.</summary>
        public DataSample MinSample;
        /// <summary>Точка с максимальным значением.</summary>
        public DataSample MaxSample;

        /// <summary>
        /// Размер объекта в байтах.
        /// </summary>
        /// <returns></returns>
        public uint SizeOf()
        {
            return SizeOfStatic();
        }

        /// <summary>
        /// Размер объекта в байтах. Статический вариант.
        /// </summary>
        /// <returns></returns>
        public static uint SizeOfStatic()
        {
            // Two 8-byte time bounds plus two serialized samples. The byte order is MinTime,
            // MaxTime, the two sample times, then the two 4-byte values, so the layout groups
            // fields by kind rather than sample by sample.
            return 16u + DataSample.SizeOfStatic() * 2;
        }
        /// <summary>конструктор - диапазон из одного сэмпла.</summary>
        public DataRange(DataSample sample)
        {
            MaxTime = MinTime = sample.Time;
            MinSample.Time = MaxSample.Time = sample.Time;
            MinSample.Value = MaxSample.Value = sample.Value;
        }

        public DataRange(DataRangeProb sample)
        {
            MinTime = sample.MinTime;
            MaxTime = sample.MaxTime;
            MinSample = sample.MinSample;
            MaxSample = sample.MaxSample;
        }

        /// <summary>конструктор - диапазон из массива байт.</summary>
        public DataRange(byte[] buffer)
            : this(buffer, 0)
        {
        }

        /// <summary>конструктор - диапазон из массива байт со смещением.</summary>
        public DataRange(byte[] buffer, int offset)
        {
            MinTime = BitConverter.ToDouble(buffer, offset); offset += 8;
            MaxTime = BitConverter.ToDouble(buffer, offset); offset += 8;
            MinSample.Time = BitConverter.ToDouble(buffer, offset); offset += 8;
            MaxSample.Time = BitConverter.ToDouble(buffer, offset); offset += 8;
            MinSample.Value = BitConverter.ToSingle(buffer, offset); offset += 4;
            MaxSample.Value = BitConverter.ToSingle(buffer, offset);
        }

        public void Reinit(byte[] buffer)
        {
            Reinit(buffer, 0);
        }

        public void Reinit(byte[] buffer, int offset)
        {
            MinTime = BitConverter.ToDouble(buffer, offset); offset += 8;
            MaxTime = BitConverter.ToDouble(buffer, offset); offset += 8;
            MinSample.Time = BitConverter.ToDouble(buffer, offset); offset += 8;
            MaxSample.Time = BitConverter.ToDouble(buffer, offset); offset += 8;
            MinSample.Value = BitConverter.ToSingle(buffer, offset); offset += 4;
            MaxSample.Value = BitConverter.ToSingle(buffer, offset);
        }
        #region misc

        /// <summary>
        /// Запись объекта в массив байт.
        /// </summary>
        /// <param name="buffer"></param>
        public void GetAsByte(ref byte[] buffer, int offset)
        {
            BitConverter.GetBytes(MinTime).CopyTo(buffer, offset); offset += 8;
            BitConverter.GetBytes(MaxTime).CopyTo(buffer, offset); offset += 8;
            BitConverter.GetBytes(MinSample.Time).CopyTo(buffer, offset); offset += 8;
            BitConverter.GetBytes(MaxSample.Time).CopyTo(buffer, offset); offset += 8;
            BitConverter.GetBytes(MinSample.Value).CopyTo(buffer, offset); offset += 4;
            BitConverter.GetBytes(MaxSample.Value).CopyTo(buffer, offset);
        }

        /// <summary>Является ли диапазон маркером разрыва.</summary>
        public bool IsDiscontinuity { get { return MaxSample.IsDiscontinuity; } }

        /// <summary>Создание диапазона со значениями NaN.</summary>
        public static DataRange CreateNaN()
        {
            return new DataRange(new DataSample(double.NaN, float.NaN));
        }
        public void ClearToDiscontinuity()
        {
            MaxTime = MinTime = 0;
            MaxSample = MinSample = DataSample.Discontinuity;
        }

        /// <summary>создание точки графика</summary>
        public GraphSample CreateGraphSample(int screen_x)
        {
            return new GraphSample(screen_x, new PointD(MinSample.Time, MinSample.Value), new PointD(MaxSample.Time, MaxSample.Value));
        }
        #endregion

        #region set
        /// <summary>
        /// Объединение с диапазоном, подразумевается, что this левее, чем range.
        /// </summary>
        public void Union(ref DataRange range)
        {
            if (range.IsDiscontinuity) return;
            if (IsDiscontinuity)
            { // если this - дискретность, range - нет, то присваеваем полностью
                MinTime = range.MinTime;
                MaxTime = range.MaxTime;
                MaxSample.Value = range.MaxSample.Value;
                MaxSample.Time = range.MaxSample.Time;
                MinSample.Value = range.MinSample.Value;
                MinSample.Time = range.MinSample.Time;
                return;
            }
            // если же оба не дискретны, то выполняем объединение
            if (MinTime > range.MinTime) MinTime = range.MinTime;
            if (MaxTime < range.MaxTime) MaxTime = range.MaxTime;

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
        }
        /// <summary>
        /// Объединяем с точкой.
        /// </summary>
        public void Union(ref DataSample sample)
        {
            if (!sample.IsDiscontinuity)
            {
                if (IsDiscontinuity)
                {
                    MinSample.Time = sample.Time; // optimized code would use range = (sample, sample) then union
                    MaxSample.Time = sample.Time;
                    MinSample.Value = sample.Value;
                    MaxSample.Value = sample.Value;
                    // The time bounds are set from the sample only when still NaN, as after
                    // CreateNaN; a gap range with set bounds keeps them and is then widened below.
                    if (double.IsNaN(this.MinTime))
                    {
                        MinTime = sample.Time;
                        MaxTime = sample.Time;
                    }
                }
                else if (MaxSample.Value < sample.Value)
                {
                    MaxSample.Value = sample.Value;
                    MaxSample.Time = sample.Time;
                }
                else if (MinSample.Value > sample.Value)
                {
                    MinSample.Value = sample.Value;
                    MinSample.Time = sample.Time;
                }
            }
            else if (double.IsNaN(this.MinTime))
            {
                MinTime = sample.Time;
                MaxTime = sample.Time;
            }

            // Widens the time span by every sample, gaps included; else-if is enough since MinTime
            // <= MaxTime.
            if (MinTime > sample.Time) MinTime = sample.Time;
            else if (MaxTime < sample.Time) MaxTime = sample.Time;
        }
        #endregion
    }
}
