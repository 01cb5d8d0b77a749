/*
 * Holds single-value float samples and reduces a window of them to a min/max range with a count
 * and sum. DataPacket_DataSampleFix keeps a list of DataSampleFix values at a fixed time step. Its
 * GetRange turns a window of that list into a DataRangeFixProb, skipping gaps and stamping each
 * extreme with its absolute time. DataSampleFix is a four-byte float record in which NaN, or any
 * value Check.Valid rejects, marks a gap.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GraphComponent.Signal
{
	internal class DataPacket_DataSampleFix : DataPacketFixedFreq
	{
        public List<DataSampleFix> _data;

        /// <summary>
        /// The point count passed to the base is data.Count, read before the body runs, so a null
        /// list fails here; the list itself is kept by reference.
        /// </summary>
        public DataPacket_DataSampleFix(double startTime, double dT, long indexOfFirstPointInPacket, List<DataSampleFix> data)
            : base(data.Count, startTime, dT, indexOfFirstPointInPacket)
        {
            _data = data;
        }

        public override DataRangeFixProb GetRange(int fromIndex, int pointsToCollectCnt)
        {
            // The window end is clamped to the last element: fromIndex 5 with 20 points on a
            // 12-element list gives maxToIndex 24, cut to 11.
            int maxToIndex = fromIndex + pointsToCollectCnt - 1;
            if (maxToIndex >= _data.Count)
                maxToIndex = _data.Count - 1;
            // A start at or past the end, or a count of zero or less, yields an all-NaN range.
            if (fromIndex > maxToIndex)
                return DataRangeFixProb.CreateNaN();
            DataRangeFixProb result = DataRangeFixProb.CreateNaN();
            // Leading gaps are skipped so that the first real value can seed both the minimum and
            // the maximum.
            while (fromIndex <= maxToIndex)
            {
                if (!_data[fromIndex].IsDiscontinuity)
                    break;
                fromIndex++;
            } // end while

            // Если окажется, что все точки в пределах заданного интервала - разрывы - будет создан DataRangeFix
            if (fromIndex > maxToIndex)
            {
                // Here fromIndex equals maxToIndex + 1, so both times point just past the window:
                // for the 12-element list above, StartTime + dT * (12 +
                // indexOfFirstPointInPacket).
                result.MinSample.Time = result.MaxSample.Time = StartTime + dT * (fromIndex + indexOfFirstPointInPacket);
                result.MaxSample.Value = float.NaN;
                result.MinSample.Value = float.NaN;
                return result;
            }

            int minValIndex = fromIndex;
            int maxValIndex = fromIndex;
            result.MinSample.Value = _data[fromIndex].Value;
            result.MaxSample.Value = _data[fromIndex].Value;
            result.Cnt = 1;
            result.Summ = _data[fromIndex].Value;
            // Gaps inside the window are left out of Cnt and Summ, so Summ / Cnt is the mean of
            // valid values only. Strict comparisons keep the earliest index when extremes tie.
            for (int i = fromIndex + 1; i <= maxToIndex; i++)
            {
                if (!_data[i].IsDiscontinuity)
                {
                    if (result.MinSample.Value > _data[i].Value)
                    {
                        result.MinSample.Value = _data[i].Value;
                        minValIndex = i;
                    }
                    else if (result.MaxSample.Value < _data[i].Value)
                    {
                        result.MaxSample.Value = _data[i].Value;
                        maxValIndex = i;
                    } // endif
                    result.Cnt++;
                    result.Summ += _data[i].Value;
                }
                // endif
            } // end for
            // Times are absolute: the packet offset plus the local index, multiplied by dT and
            // added to StartTime.
            result.MinSample.Time = StartTime + dT * (minValIndex + indexOfFirstPointInPacket);
            result.MaxSample.Time = StartTime + dT * (maxValIndex + indexOfFirstPointInPacket);
            return result;
        }
	}

    /// <summary>
    /// Отдин семпл при однопараметрической записи
    /// </summary>
	[System.Diagnostics.DebuggerDisplay("({Value})")]
	public struct DataSampleFix : IDataStruct
	{
		public float Value;

		#region IDataStruct Members

        /// <summary>
        /// Размер структуры
        /// </summary>
		public uint SizeOf()
		{
			return SizeOfStatic();
		}

        /// <summary>
        /// Размер структуры
        /// </summary>
		public static uint SizeOfStatic()
		{
			return sizeof(float);
		}

        /// <summary>
        /// Создать структуру
        /// </summary>
		public DataSampleFix(float value)
		{
			Value = value;
		}

        /// <summary>
        /// Создать структуру
        /// </summary>
		public DataSampleFix(byte[] buffer)
            : this(buffer, 0)
		{
		}

        /// <summary>
        /// Создать структуру
        /// </summary>
		public DataSampleFix(byte[] buffer, int offset)
		{
			// Reads four bytes at offset in the machine's byte order; BitConverter throws if fewer
			// than four bytes remain.
			Value = BitConverter.ToSingle(buffer, offset);
		}

		/// <summary>
		/// Заполняет значение из буфера
		/// </summary>
		public void Reinit(byte[] buffer)
		{
			Reinit(buffer, 0);
		}
        /// <summary>
        /// Заполняет значение из буфера
        /// </summary>
        public void Reinit(byte[] buffer, int offset)
		{
			Value = BitConverter.ToSingle(buffer, offset);
		}

        /// <summary>
        /// Заполняет буфер из значения
        /// </summary>
		public void GetAsByte(ref byte[] buffer, int offset)
		{
            // Writes the four bytes of Value at offset, so the buffer must already hold at least
            // offset + 4 bytes.
            BitConverter.GetBytes(Value).CopyTo(buffer, offset);
		}

		#endregion



        /// <summary>
        /// Является ли данный блок разрывом
        /// </summary>
		public bool IsDiscontinuity
		{
			get { return !Check.Valid(Value); }
		}

        /// <summary>
        /// Блок, являющийся разрывом
        /// </summary>
		public static DataSampleFix Discontinuity
		{
			get { return new DataSampleFix(float.NaN); }
		}


        /// <summary>
        /// Инициализировать блок, как разрыв
        /// </summary>
		public void ClearToDiscontinuity()
		{
			Value = float.NaN;
		}
	}


} // endof namespace GraphComponent.Signal
