/*
 * Describes a stretch of signal by its time span and its lowest and highest samples, and converts
 * it to and from a fixed 40-byte layout. A range is built from one sample, copied from a
 * DataRangeProb, read from bytes or made empty with CreateNaN. The Union overloads then widen it,
 * and CreateGraphSample turns it into a GraphSample for a screen x coordinate. A range counts as a
 * break when its maximum value is NaN, and Union treats such a range as empty.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GraphComponent.Signal {
	public struct DataRange : IDataStruct{
		public double MinTime;
		public double MaxTime;
		public DataSample MinSample;
		public DataSample MaxSample;


		//общий размер всей структуры
		public uint SizeOf() { return SizeOfStatic(); }
		//размер какой будучи в потоке, до десериализации
		public static uint SizeOfStatic() {
			// Two 8-byte times plus two 12-byte samples: 16 + 12 * 2 = 40 bytes.
			return 16 + DataSample.SizeOfStatic() * 2;
		}

		public DataRange(DataSample sample) {
			MaxTime = MinTime = sample.Time;
			MinSample.Time = MaxSample.Time = sample.Time;
			MinSample.Value = MaxSample.Value = sample.Value;
		}
		public DataRange(DataRangeProb sample) {
			MinTime = sample.MinTime;
			MaxTime = sample.MaxTime;
			MinSample = sample.MinSample;
			MaxSample = sample.MaxSample;
		}
		public DataRange(byte[] buffer) : this(buffer, 0) { }
		/// <summary>
		/// Fields sit in the order MinTime, MaxTime, both sample times, then both float values, at
		/// offsets 0, 8, 16, 24, 32 and 36. This is not two whole DataSample records in a row, and
		/// BitConverter uses the machine byte order.
		/// </summary>
		public DataRange(byte[] buffer, int offset) {
			MinTime = System.BitConverter.ToDouble(buffer, offset); offset+=8;
			MaxTime = System.BitConverter.ToDouble(buffer, offset); offset+=8;
			MinSample.Time = System.BitConverter.ToDouble(buffer, offset); offset += 8;
			MaxSample.Time = System.BitConverter.ToDouble(buffer, offset); offset += 8;
			MinSample.Value = System.BitConverter.ToSingle(buffer, offset); offset += 4;
			MaxSample.Value = System.BitConverter.ToSingle(buffer, offset);
		}

		public void Reinit(byte[] buffer) {
			Reinit(buffer, 0);
		}
		/// <summary>
		/// Reads the same 40-byte layout as the byte constructor and overwrites every field in
		/// place.
		/// </summary>
		public void Reinit(byte[] buffer, int offset) {
			MinTime = System.BitConverter.ToDouble(buffer, offset); offset+=8;
			MaxTime = System.BitConverter.ToDouble(buffer, offset); offset+=8;
			MinSample.Time = System.BitConverter.ToDouble(buffer, offset); offset += 8;
			MaxSample.Time = System.BitConverter.ToDouble(buffer, offset); offset += 8;
			MinSample.Value = System.BitConverter.ToSingle(buffer, offset); offset += 4;
			MaxSample.Value = System.BitConverter.ToSingle(buffer, offset);
		}

		/// <summary>
		/// Writes the layout that Reinit reads; the buffer needs 40 bytes from offset, or CopyTo
		/// throws.
		/// </summary>
		public void GetAsByte(ref byte[] buffer, int offset) {
			System.BitConverter.GetBytes(MinTime).CopyTo(buffer, offset);
			offset += 8;
			System.BitConverter.GetBytes(MaxTime).CopyTo(buffer, offset);
			offset += 8;
			System.BitConverter.GetBytes(MinSample.Time).CopyTo(buffer, offset); 
			offset += 8;
			System.BitConverter.GetBytes(MaxSample.Time).CopyTo(buffer, offset); 
			offset += 8;
			System.BitConverter.GetBytes(MinSample.Value).CopyTo(buffer, offset); 
			offset += 4;
			System.BitConverter.GetBytes(MaxSample.Value).CopyTo(buffer, offset);
		}




		//Признак, что это структура разрывная
		public bool IsDiscontinuity { get { return Single.IsNaN(MaxSample.Value); } }
		/// <summary>
		/// Every field is NaN, including both times; Union(ref DataSample) tests for a NaN MinTime
		/// to tell that the span has not been set yet.
		/// </summary>
		public static DataRange CreateNaN() { return new DataRange(new DataSample(Double.NaN, Single.NaN)); }
		/// <summary>
		/// Unlike CreateNaN, this sets both times to 0, so a later Union with a sample keeps 0
		/// inside the time span.
		/// </summary>
		public void ClearToDiscontinuity() { MaxTime = MinTime = 0; MaxSample = MinSample = DataSample.Discontinuity; }



		public GraphSample CreateGraphSample(int screen_x) {
			return new GraphSample(screen_x, new PointD(MinSample.Time, MinSample.Value), new PointD(MaxSample.Time, MaxSample.Value));
		}
		/// <summary>
		/// A break passed in changes nothing, and a break here is replaced outright; otherwise each
		/// bound widens. Example: min 2 at t=1, max 5 at t=3 and span 1..3, joined with min 0 at
		/// t=4, max 4 at t=6 and span 4..6, gives span 1..6, min 0 at t=4 and max 5 at t=3.
		/// </summary>
		public void Union(ref DataRange range) {
			if(range.IsDiscontinuity) return;
			if(IsDiscontinuity) {
				MinTime = range.MinTime;
				MaxTime = range.MaxTime;
				MaxSample.Value = range.MaxSample.Value; MaxSample.Time = range.MaxSample.Time;
				MinSample.Value = range.MinSample.Value; MinSample.Time = range.MinSample.Time;
				return;
			}
			if(MinTime > range.MinTime) MinTime = range.MinTime;
			if(MaxTime < range.MaxTime) MaxTime = range.MaxTime;
			if(MaxSample.Value < range.MaxSample.Value) { MaxSample.Value = range.MaxSample.Value; MaxSample.Time = range.MaxSample.Time; }
			if(MinSample.Value > range.MinSample.Value) { MinSample.Value = range.MinSample.Value; MinSample.Time = range.MinSample.Time; }
		}
		/// <summary>
		/// A valid sample updates the min or max, while a break only widens the time span. Example
		/// on a CreateNaN range: sample (2, 7) sets both samples to 7 at t=2 and the span to 2..2,
		/// then returns; sample (5, 9) then sets max 9 at t=5 and MaxTime 5.
		/// </summary>
		public void Union(ref DataSample sample) {
			if(!sample.IsDiscontinuity) {
				if(IsDiscontinuity) {
					MinSample.Time = sample.Time;
					MaxSample.Time = sample.Time;
					MinSample.Value = sample.Value;
					MaxSample.Value = sample.Value;
					if(Double.IsNaN(MinTime)) {
						MinTime = sample.Time;
						MaxTime = sample.Time;
						return;
					}
				} else {
					if(MaxSample.Value < sample.Value)
					{ MaxSample.Value = sample.Value; MaxSample.Time = sample.Time; } else
					if(MinSample.Value > sample.Value) { MinSample.Value = sample.Value; MinSample.Time = sample.Time; }
				}
			} else if(Double.IsNaN(MinTime)) { MinTime = sample.Time; MaxTime = sample.Time; return; };
			// A time below MinTime cannot also exceed MaxTime, so returning here skips the second
			// test.
			if(MinTime > sample.Time) { MinTime = sample.Time; return; }
			if(MaxTime < sample.Time) MaxTime = sample.Time;
		}
	}
}
