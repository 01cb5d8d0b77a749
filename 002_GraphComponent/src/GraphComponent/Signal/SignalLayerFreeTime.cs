/*
 * Defines the common contract for the layers of a free-time signal: each layer accepts appended
 * samples and answers min/max range queries between fuzzy time borders. A search can start at a
 * known raw index and report where it stopped.
 */
namespace GraphComponent.Signal
{
	/// <summary>
	/// Вспомогательный класс для построения индексатора SignalFreeTime для оптимизации работы с данными
	/// </summary>
	public abstract class SignalLayerFreeTime : SignalLayer
	{
		protected SignalLayerFreeTime(string FileNameMask, int thisIndexerIndex, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
			: base(FileNameMask, thisIndexerIndex, pointsCntBeforeFirstStore, errReger)
		{
		}

		/// <summary>
		/// The default does nothing; layers that keep summaries may override it.
		/// </summary>
		internal virtual void ModifyLastSample(DataRange NewLastSample, System.Collections.Generic.List<SignalLayerFreeTime> Indexers)
		{

		}

		internal abstract bool AddSamples(DataPacketFreeTime samples, System.Collections.Generic.List<SignalLayerFreeTime> Indexers);

		/// <summary>
		/// Convenience overload: the search starts at raw index 0, and the stop index is discarded.
		/// </summary>
		internal DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, System.Collections.Generic.List<SignalLayerFreeTime> Indexers, out bool NoPointsFound)
		{
			long outIndexDummy;
			return CreateDataRange(ref x_left, ref x_right, Indexers, 0, out outIndexDummy, out NoPointsFound);
		}

		internal abstract DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, System.Collections.Generic.List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound);


		internal virtual void ModifyLastSample(DataRangeProb NewLastSample, System.Collections.Generic.List<SignalLayerFreeTime> Indexers)
		{

		}

		/// <summary>
		/// Same pattern for the probability range: the search starts at index 0, and the stop index
		/// is dropped.
		/// </summary>
		internal DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, System.Collections.Generic.List<SignalLayerFreeTime> Indexers, out bool NoPointsFound)
		{
			long outIndexDummy;
			return CreateDataRangeProb(ref x_left, ref x_right, Indexers, 0, out outIndexDummy, out NoPointsFound);
		}

		internal abstract DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, System.Collections.Generic.List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound);
	}
}
