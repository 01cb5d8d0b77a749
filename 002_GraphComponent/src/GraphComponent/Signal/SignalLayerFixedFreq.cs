/*
 * Base for the layers of a fixed-frequency signal. Each layer keeps its own start time and step,
 * which the owning signal assigns (OpenSignal multiplies the step by each lower layer's
 * compression). Subclasses implement storing, graph reads and value range.
 */
namespace GraphComponent.Signal {
using System;
using System.Collections.Generic;
using GraphComponent.Helpers;

public abstract class SignalLayerFixedFreq : SignalLayer
{

	/// <summary>
	/// Add samples, compression samples into upper indexers
	/// </summary>
	/// <returns>Count of flushed samples in this indexer</returns>
	internal abstract bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> Indexers);

	internal abstract void GetGraphData(
		Axis xAxis,
		Double additionalXAxisOffset,
		AbortFlag asyncAbort,
		ref List<GraphSampleProb> data_samples);
	internal abstract void GetDataRange(out float minValue, out float maxValue);

	protected Double _startTime = Double.NaN;
	protected Double _dT = Double.NaN;

	protected SignalLayerFixedFreq(String FileNameMask, int thisIndexerIndex, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger) :
		base(FileNameMask, thisIndexerIndex, pointsCntBeforeFirstStore, errReger) { }

	public Double StartTime
	{
		get { return _startTime; }
		set { _startTime = value; }
	}

	public Double dT
	{
		get { return _dT; }
		set { _dT = value; }
	}

	/// <summary>
	/// The base version does nothing; overriding layers get the new last range and the full layer
	/// list.
	/// </summary>
	internal virtual void ModifyLastSample(DataRangeFixProb NewLastSample, List<SignalLayerFixedFreq> Indexers) { }

}
}
