/*
 * Represents one signal point, a double time and a float value, and reads and writes it in a fixed
 * 12-byte layout. A value that Check.Valid rejects marks a break in the signal. TimeComparer
 * orders points by time alone, for sorting or searching.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GraphComponent.Signal {
	[System.Diagnostics.DebuggerDisplay("({Time};{Value})")]
	public struct DataSample : IDataStruct {
		public double Time;
		public Single Value;

		//общий размер всей структуры
		public uint SizeOf() { return SizeOfStatic(); }
		//размер какой будучи в потоке, до десериализации
		public static uint SizeOfStatic() {
			return 12;
		}
		public DataSample(double time, float value) {
			Time = time;
			Value = value;
		}
		public DataSample(byte[] buffer) : this(buffer, 0) { }
		/// <summary>
		/// Time takes bytes 0 to 7 from offset and Value bytes 8 to 11, the same layout that
		/// GetAsByte writes.
		/// </summary>
		public DataSample(byte[] buffer, int offset) {
			Time = System.BitConverter.ToDouble(buffer, offset);
			Value = System.BitConverter.ToSingle(buffer, offset + 8);
		}

		public void Reinit(byte[] buffer) {
			Reinit(buffer, 0);
		}
		public void ShiftTime(double offset) { Time += offset; }
		public void Reinit(byte[] buffer, int offset) {
			Time = System.BitConverter.ToDouble(buffer, offset);
			offset += 8;
			Value = System.BitConverter.ToSingle(buffer, offset);
		}

		public void GetAsByte(ref byte[] buffer, int offset) {
			System.BitConverter.GetBytes(Time).CopyTo(buffer, offset);
			offset += 8;
			System.BitConverter.GetBytes(Value).CopyTo(buffer, offset);
		}




		//Признак, что это структура разрывная
		public bool IsDiscontinuity { get { return !Check.Valid(Value); } }
		/// <summary>
		/// Returns a new break point at time 0 on each call.
		/// </summary>
		public static DataSample Discontinuity { get { return new DataSample(0, Single.NaN); } }
		public void ClearToDiscontinuity() { Time = 0; Value = Single.NaN; }

		public static TimeComparer TimeCompare = new TimeComparer();
		public class TimeComparer : IComparer<GraphComponent.Signal.DataSample> {
			#region IComparer<DataSample> Members
			/// <summary>
			/// Value is ignored, so two points at the same time compare equal; Double.CompareTo
			/// puts a NaN time before every number.
			/// </summary>
			public int Compare(DataSample x, DataSample y) {
				return x.Time.CompareTo(y.Time);
			}
			#endregion
		}


	}
}
