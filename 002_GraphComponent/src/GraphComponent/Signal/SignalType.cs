/*
 * Bit flags for a signal's storage, timing and value kind, plus named combinations of those bits.
 */
using System;

namespace GraphComponent.Signal
{
	[Flags]
	public enum SignalType{
		Invalid=0x0000,
		Memory=0x0001,
		FreeTime=0x0002,
		FixedFreq=0x0004,
		SingleValues=0x0008,
		ProbabilityRanges=0x0010,
		/// <summary>
		/// Because this value includes the ProbabilityRanges bit, testing for ProbabilityRanges
		/// also matches ProbabilitySamples.
		/// </summary>
		ProbabilitySamples=0x0020|0x0010,
		FreeTimeSingleValue=0x0002|0x0008,
		FreeTimeProbVal=0x0002|0x0020|0x0010,
		FreeTimeSingleValueWithProbRanges=0x0002|0x0008|0x0010,
		FixedFreqSingleValueWithProbRanges =0x0004|0x0008|0x0010,
		FixedFreqProbVal =  0x0004|0x0020|0x0010,
		UpperIndexer=0x0080
 	}

}
