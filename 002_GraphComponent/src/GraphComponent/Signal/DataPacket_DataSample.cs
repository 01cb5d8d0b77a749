/*
 * Holds a list of discrete time and value samples and answers queries over a window of consecutive
 * indices: the window's time span and its lowest and highest valid samples. GetRange and
 * GetRangeProb run the same scan. They clamp the window to the list end, take the span from the
 * window's first and last samples, skip leading breaks, and then track the min and max.
 * GetRangeProb also totals the valid values and counts them.
 */
using System;
using System.Collections.Generic;

namespace GraphComponent.Signal {
	//Класс для хранение пакетов дискретных данных
	class DataPacket_DataSample : DataPacketFreeTime {
		/// <summary>
		/// The list is kept by reference, so later changes to it show up in queries; its Count at
		/// construction is passed to the base.
		/// </summary>
		public List<DataSample> Data;

		public DataPacket_DataSample(List<DataSample> data):base(data.Count) {
			Data = data;
		}
		public override DataRange GetRange(int fromIndex, int pointsToCollectCnt) {
			// Example: fromIndex 8, pointsToCollectCnt 5 and Count 10 give lastIndex 12, which is
			// clamped to 9, so only indices 8 and 9 are read. A window starting past the end
			// returns the NaN range, and fromIndex must not be negative.
			int lastIndex = fromIndex + pointsToCollectCnt - 1;
			if(lastIndex >= this.Data.Count) lastIndex = this.Data.Count - 1; if(fromIndex > lastIndex) return DataRange.CreateNaN();
			DataRange res = new DataRange();
			res.MinTime = Data[fromIndex].Time;
			res.MaxTime = Data[lastIndex].Time;
			// Leading breaks are skipped so that min and max start from a real value, while the
			// time span set above still covers them.
			for(; fromIndex <= lastIndex; fromIndex++)
				if(!Data[fromIndex].IsDiscontinuity) break;
			// Every sample in the window is a break, so both result samples become NaN placed at
			// MinTime.
			if(fromIndex > lastIndex) { res.MinSample.Time = res.MinTime; res.MaxSample.Time = res.MinTime; res.MaxSample.Value = Single.NaN; res.MinSample.Value = Single.NaN; }
			else {
				res.MinSample.Time = res.MaxSample.Time = Data[fromIndex].Time;
				res.MinSample.Value = res.MaxSample.Value = Data[fromIndex].Value;
				// A value that sets a new minimum is not also tested as a maximum; since min and
				// max start equal, it cannot be one.
				for(int j = fromIndex + 1; j <= lastIndex; j++)
					if(!Data[j].IsDiscontinuity)
						if(res.MinSample.Value > Data[j].Value) { res.MinSample.Value = Data[j].Value; res.MinSample.Time = Data[j].Time; } else
							if(res.MaxSample.Value < Data[j].Value) { res.MaxSample.Value = Data[j].Value; res.MaxSample.Time = Data[j].Time; }
			}
			return res;
		}

		public override DataRangeProb GetRangeProb(int fromIndex, int pointsToCollectCnt) {
			int lastIndex = fromIndex + pointsToCollectCnt - 1;
			if(lastIndex >= this.Data.Count) lastIndex = this.Data.Count - 1; if(fromIndex > lastIndex) return DataRangeProb.CreateNaN();

			DataRangeProb res = DataRangeProb.CreateNaN();
			res.MinTime = Data[fromIndex].Time;
			res.MaxTime = Data[lastIndex].Time;

			for(; fromIndex <= lastIndex; fromIndex++)
				if(!Data[fromIndex].IsDiscontinuity) break;
			if(fromIndex > lastIndex) { res.MinSample.Time = res.MinTime; res.MaxSample.Time = res.MinTime; res.MaxSample.Value = Single.NaN; res.MinSample.Value = Single.NaN; }
			else {
				res.MinSample.Time = res.MaxSample.Time = Data[fromIndex].Time;
				res.Summ = res.MinSample.Value = res.MaxSample.Value = Data[fromIndex].Value;
				res.Cnt = 1;
				for(int j = fromIndex + 1; j <= lastIndex; j++)
					if(!Data[j].IsDiscontinuity) {
						if(res.MinSample.Value > Data[j].Value) { res.MinSample.Value = Data[j].Value; res.MinSample.Time = Data[j].Time; } else
							if(res.MaxSample.Value < Data[j].Value) { res.MaxSample.Value = Data[j].Value; res.MaxSample.Time = Data[j].Time; }
						// Cnt and Summ take in only valid samples, so breaks inside the window
						// neither raise the count nor add NaN to the sum.
						res.Cnt++; 
						res.Summ += Data[j].Value;
					}
			}
			return res;
		}
	}
}
