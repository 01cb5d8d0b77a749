/*
 * Stores a fixed-frequency signal whose points carry min, max and probability values. Each point's
 * time is derived from a start time and a constant step (dT) rather than stored. Data lives in a
 * stack of layers (_indexers): layer 0 holds raw samples, and each higher layer summarises the one
 * below it, shrunk by that layer's compression factor. Writes enter layer 0 through AddSamples
 * under a write lock, while graph reads choose a layer by pixel resolution and table reads always
 * use layer 0. Start time and dT travel in the header's extra bytes. Read and write faults are
 * latched in flags, so their events fire only when a flag changes, and always after the lock is
 * released.
 */
namespace GraphComponent.Signal {
using GraphComponent.Helpers;

using System;
using System.Collections.Generic;
using System.IO;

public class SignalFixedFreqProbVal : Signal<SignalLayerFixedFreq>, IDataSourceWithProbPoint
{
	/// <summary>
	/// Cached layer 0, set by the factory methods or lazily by _GetMyLowIndexer.
	/// </summary>
	private SignalLayerFixedFreqProbValLow _MyLowIndexer;
	/// <summary>
	/// Both stay NaN until read from a header or taken from the first AddSamples call that supplies
	/// valid values; AddSamples stores nothing while either is invalid.
	/// </summary>
	private double _startTime = double.NaN;
	private double _dT = double.NaN;

	protected SignalFixedFreqProbVal(string name, string group, string fileNameMask) : base(name, group, fileNameMask) { }

	/// <summary>
	/// With no previous layer the new layer becomes the raw layer; every later layer is built as an
	/// index over the one passed in.
	/// </summary>
	protected override SignalLayerFixedFreq CreateLayer(String fileNameMask, SignalLayerFixedFreq previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore)
	{
		if (previousIndexer == null)
			return new SignalLayerFixedFreqProbValLow(fileNameMask, reason, pointsCntBeforeFirstStore, this);
		else
			return new SignalLayerFixedFreqProbValIndexer(fileNameMask, previousIndexer, reason, true, pointsCntBeforeFirstStore, this);
	}

	public static SignalFixedFreqProbVal OpenSignal(String name, String group, String FileNameMask, Boolean AllowTestResume, int pointsCntForFirstStore)
	{
		SignalFixedFreqProbVal res = null;
		try
		{
			res = new SignalFixedFreqProbVal(name, group, FileNameMask);
			res.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);

			// Without a valid start time and step, indices cannot be mapped to time, so opening
			// fails.
			if (!Check.Valid(res._startTime) || !Check.Valid(res._dT))
				throw new FileLoadException(string.Format(LocalizableResources.GetString("Sig_Err_LoadSignalFail"), res.Name));

			// Fill cumulative statistic for h-layers
			double curDt = res._dT;
			// Each layer's step is the base dT times the compressions of all layers below it, e.g.
			// dT 0.01 with compression 10 per layer gives 0.01, 0.1, 1.0.
			foreach (SignalLayerFixedFreq indexer in res._indexers)
			{
				indexer.StartTime = res._startTime;
				indexer.dT = curDt;
				curDt *= indexer.GetIndexCompression();
			}
			res._MyLowIndexer = res._indexers[0] as SignalLayerFixedFreqProbValLow;
			return res;
		}
		catch
		{
			// Disposes the half-built signal so its layers are released, then rethrows the
			// original exception.
			if (res != null)
				res.Dispose();
			throw;
		}
	}


	public static SignalFixedFreqProbVal CreateNewSignal(String name, String group, String FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
	{
		SignalFixedFreqProbVal res = new SignalFixedFreqProbVal(name, group, FileNameMask);
		res.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
		// Start time and dT stay NaN here; the first AddSamples call that passes them makes the
		// signal writable.
		res._MyLowIndexer = res._indexers[0] as SignalLayerFixedFreqProbValLow;
		return res;
	}

	public static SignalFixedFreqProbVal CreateNewSignalMemoryBased(String name, String group, double sensorMin, double sensorMax)
	{
		// Uses an empty file mask and zero points before the first store.
		SignalFixedFreqProbVal res = new SignalFixedFreqProbVal(name, group, "");
		res.InitNewSignal(sensorMin, sensorMax, 0);
		res._MyLowIndexer = res._indexers[0] as SignalLayerFixedFreqProbValLow;
		return res;
	}

	public static SignalFixedFreqProbVal CreateNewSignal(String name, String group, String FileNameMask, int pointsCntForFirstStore)
	{
		return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
	}

	public static SignalFixedFreqProbVal CreateNewSignalMemoryBased(String name, String group)
	{
		return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
	}

	override public SignalType Type
	{
		get
		{
			// The Memory flag is OR-ed onto the base type for memory-based signals.
			SignalType type = SignalType.FixedFreqProbVal;
			if (IsMemoryBased)
				type |= SignalType.Memory;
			return type;
		}
	}

	public double StartTime
	{
		get { return _startTime; }
	}

	public double dT
	{
		get { return _dT; }
	}

	protected override bool UpdateBoundsInfo()
	{
		bool RaiseReadFault = false;
		bool validResult = true;
		using (new SetLockRW(_locker, SetLockRW.Access.Write))
		{
			// An empty signal reports a zero rectangle and success without touching any layer.
			if (PointsCnt == 0)
			{
				this._dataRect = new RectD(0, 0, 0, 0);
				return true;
			}

			try
			{
				// Page unloading is held off during the read and re-enabled in finally, so the two
				// calls always pair.
				FileMapperCache.Inst.LockPageUnload();

				float minV, maxV;
				// The topmost layer has the fewest entries, and its range is used for the vertical
				// bounds.
				_indexers[_indexers.Count - 1].GetDataRange(out minV, out maxV);
				_dataRect.Bottom = minV;
				_dataRect.Top = maxV;

				_dataRect.Left = _startTime;
				// Right edge is the time of the last point: start 10, dT 0.5 and 5 points give 12.
				_dataRect.Right = _startTime + _dT * (PointsCnt - 1);
			}
			catch
			{
				// The event is raised only on the first fault and fired after the write lock is
				// released.
				RaiseReadFault = !_fileReadFault;
				_fileReadFault = true;
				validResult = false;
			}
			finally
			{
				FileMapperCache.Inst.UnlockPageUnload();
			}
		}

		if (RaiseReadFault)
			_RaiseFileReadFault();

		return validResult;
	}

	protected override void lowLayer_OnNeedAdditionalInfoForHeader(List<Byte> exInfo)
	{
		base.lowLayer_OnNeedAdditionalInfoForHeader(exInfo);

		// Layout is 1 version byte, then the 8-byte start time and 8-byte dT (17 bytes), read back
		// in this order by ApplyStoredConfig.
		exInfo.Add(1); // Data format sign is a 1 byte
		exInfo.AddRange(BitConverter.GetBytes(_startTime));
		exInfo.AddRange(BitConverter.GetBytes(_dT));
	}

	protected override bool ApplyStoredConfig(Byte[] storedExData, ref int readPtr)
	{
		Boolean res = base.ApplyStoredConfig(storedExData, ref readPtr);

		// Needs all 17 bytes of this class's block after the base block.
		if (storedExData.Length < readPtr + 17)
			return false;

		byte dataVersion = storedExData[readPtr++];                                                                           
		// Only version 1 is accepted.
		if (dataVersion == 0 || dataVersion > 1)
			return false; // Unknow data structure

		if (dataVersion == 1 && storedExData.Length < readPtr + 16)
			return false;

		_startTime = BitConverter.ToDouble(storedExData, readPtr);
		readPtr += 8;

		_dT = BitConverter.ToDouble(storedExData, readPtr);
		readPtr += 8;

		// dT must be positive because FindPointByX and GetGraphData divide by it.
		if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
			return false;

		// readPtr has moved past the 17 bytes; ImportFromFile checks that it then equals the
		// buffer length.
		return res;
	}

	public override bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
	{
		// Fetches probability samples through the overload and reduces each to position, min and
		// max; data is resized even when the fetch fails.
		GraphSampleProb[] probData = new GraphSampleProb[0];
		Boolean res = GetGraphData(xAxis, ref probData, asyncAbort);

		if (data == null || data.Length != probData.Length)
			Array.Resize(ref data, probData.Length);

		if (!res)
			return false;

		for (int i = 0; i < probData.Length; i++)
			data[i] = new GraphSample(probData[i].ScreenPosX, probData[i].MinPoint, probData[i].MaxPoint);

		return true;
	}

	public bool GetGraphData(Axis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
	{
		Boolean RaiseReadFault = false;
		Boolean validResult = true;
		try
		{
			using (new SetLockRW(_locker, SetLockRW.Access.Read))
			{
				int DstLen = xAxis.Length;
				List<GraphSampleProb> NewData = new List<GraphSampleProb>(DstLen);
				// In these early exits data is left as passed in and true is returned.
				if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || DstLen == 0)
					return true;

				if (_indexers.Count <= 0)
					return true;

				FileMapperCache.Inst.LockPageUnload();
				try
				{
					// Finding the most effectivly compressed indexer
					double _xAxisWeight = xAxis.GetPixelWeight(0);
					// A pixel weight that differs between the first and last pixel means the axis
					// is not uniform. validResult is set false so finally empties data, and the
					// page lock is released here because the later unlock is skipped.
					if (xAxis.GetPixelWeight(xAxis.Length - 1) != _xAxisWeight)
					{
						validResult = false;
						FileMapperCache.Inst.UnlockPageUnload();
						return true; // Different days
					}

					// Starts as raw samples per pixel and is divided by each compression until the
					// next layer would have under one entry per pixel. E.g. 1 s pixels, dT 0.01
					// and compression 10: 100, then 10, then 1, then 0.1, so layer 2 is chosen.
					// Without a break the top layer is used.
					double indexerResolution = _xAxisWeight / _dT;
					int indexerIndex = 0;
					for (; indexerIndex < _indexers.Count - 1; indexerIndex++)
					{
						indexerResolution /= _indexers[indexerIndex].GetIndexCompression();
						if (indexerResolution < 1.0)
							break;
					}

					_indexers[indexerIndex].GetGraphData(xAxis, _xAxisAdditionalOffset, asyncAbort, ref NewData);
					validResult = true;

					Array.Resize(ref data, NewData.Count);
					NewData.CopyTo(data, 0);
					// Transform is applied to the copied array, not to the layer's list.
					Transform.ListTransform(data);
				}
				catch
				{
					RaiseReadFault = !_fileReadFault;
					_fileReadFault = true;
					validResult = false;
				}
				FileMapperCache.Inst.UnlockPageUnload();

				// An aborted request counts as invalid, so finally hands back an empty array.
				validResult &= !asyncAbort.Aborted;
			}
		}
		finally
		{
			if (!validResult)
				Array.Resize(ref data, 0);

			if (RaiseReadFault)
				_RaiseFileReadFault();
		}
		return validResult;
	}

	public override bool GetTableData(long index, int count, ref DataSample[] data)
	{
		// Table reads without a goal default to averages.
		return GetTableData(index, count, RequestGoal.Average, ref data);
	}

	public bool GetTableData(long index, int count, RequestGoal valueType, ref DataSample[] data)
	{
		bool validResult = true;
		bool RaiseReadFault = false;
		using (new SetLockRW(_locker, SetLockRW.Access.Read))
		{

			// data is discarded first, so the out-of-range branch always returns a new empty
			// array.
			data = null;
			// index equal to PointsCnt passes this check and count becomes zero below.
			if (index < 0 || index > PointsCnt)
			{
				// Nothing to do
				if (data == null)
					data = new DataSample[0];
				else if (data.Length != 0)
					Array.Resize(ref data, 0);
				return true;
			}

			// Clamps the request to the end: PointsCnt 100, index 95 and count 10 give count 5.
			if (index + count > PointsCnt)
				count = (int)(PointsCnt - index);

			FileMapperCache.Inst.LockPageUnload();
			try
			{
				// Table data always comes from the raw layer, never from a compressed one.
				validResult &= _GetMyLowIndexer().GetTableData(index, count, _xAxisAdditionalOffset, valueType, ref data);
			}
			catch
			{
				validResult = false;
				RaiseReadFault = !_fileReadFault;
				_fileReadFault = true;
			}
			FileMapperCache.Inst.UnlockPageUnload();

			// Transform is applied only to data that was read successfully.
			if (validResult && !Transform.IsEmpty())
				Transform.ListTransform(data);
		}

		if (RaiseReadFault)
			_RaiseFileReadFault();

		return validResult;
	}

	/// <summary>
	/// Same flow as the overload above, but returns probability samples and takes no RequestGoal.
	/// </summary>
	public bool GetTableData(long index, int count, ref DataSampleProb[] data)
	{
		bool validResult = true;
		bool RaiseReadFault = false;
		using (new SetLockRW(_locker, SetLockRW.Access.Read))
		{

			data = null;
			if (index < 0 || index > PointsCnt)
			{
				// Nothing to do
				if (data == null)
					data = new DataSampleProb[0];
				else if (data.Length != 0)
					Array.Resize(ref data, 0);
				return true;
			}

			if (index + count > PointsCnt)
				count = (int)(PointsCnt - index);

			FileMapperCache.Inst.LockPageUnload();
			try
			{
				validResult &= _GetMyLowIndexer().GetTableData(index, count, _xAxisAdditionalOffset, ref data);
			}
			catch
			{
				validResult = false;
				RaiseReadFault = !_fileReadFault;
				_fileReadFault = true;
			}
			FileMapperCache.Inst.UnlockPageUnload();

			if (validResult && !Transform.IsEmpty())
				Transform.ListTransform(data);
		}

		if (RaiseReadFault)
			_RaiseFileReadFault();

		return validResult;
	}

	public override double GetPointTime(long nIndex)
	{
		// Indices past the end are clamped to the last point: start 10, dT 0.5, index 9 with 5
		// points gives 12.
		if (nIndex >= PointsCnt)
			nIndex = PointsCnt - 1;
		return _startTime + nIndex * _dT;
	}

	public override long FindPointByX(double x)
	{
		// Returns the first index whose time plus offset is at or after x, clamped to
		// 0..PointsCnt. The ceiling guess is corrected by one step for rounding: start 0, dT 0.5,
		// x 1.2 gives ceil(2.4)=3; time 1.5 ≥ 1.2 and time 1.0 < 1.2, so 3 is returned.
		long res = (long) Math.Ceiling((x - (_xAxisAdditionalOffset + _startTime)) / _dT);
		if (res <= 0)
			return 0;
		else if (res >= PointsCnt)
			return PointsCnt;
		else if (_startTime + _xAxisAdditionalOffset + res * _dT < x)
			return res + 1;
		else if (_startTime + _xAxisAdditionalOffset + (res - 1) * _dT >= x)
			return res - 1;
		else
			return res;
	}

	private SignalLayerFixedFreqProbValLow _GetMyLowIndexer()
	{
		// Lazy fill of the cache under a lock on this object.
		lock (this)
		{
			if (_MyLowIndexer == null)
				_MyLowIndexer = _indexers[0] as SignalLayerFixedFreqProbValLow;
		}
		return _MyLowIndexer;
	}

	public UInt32 AddSamples(double startTime, double dT, DataSampleFixProb sample)
	{
		List<DataSampleFixProb> samples = new List<DataSampleFixProb>(1);
		samples.Add(sample);
		return AddSamples(startTime, dT, samples);
	}

	public UInt32 AddSamples(DataSampleFixProb sample)
	{
		List<DataSampleFixProb> samples = new List<DataSampleFixProb>(1);
		samples.Add(sample);
		// NaN parameters mean the start time and dT already held by the signal are used.
		return AddSamples(double.NaN, double.NaN, samples);
	}

	public UInt32 AddSamples(List<DataSampleFixProb> samples)
	{
		return AddSamples(double.NaN, double.NaN, samples);
	}

	public UInt32 AddSamples(double startTime, double dT, List<DataSampleFixProb> samples)
	{
		UInt32 storedCnt = default(UInt32);
		bool RaiseWriteMsg = false;
		bool RaiseRestoreMsg = false;
		bool RaiseReadFault = false;
		using (new SetLockRW(_locker, SetLockRW.Access.Write))
		{
			if (_disposed)
				return 0;

			// Passed parameters replace stored ones only while the stored ones are invalid or no
			// points exist yet; after that they are ignored.
			Boolean ParamsIsValid = Check.Valid(_startTime) && Check.Valid(_dT);
			Boolean ParamsIsAvailable = Check.Valid(startTime) && Check.Valid(dT);
			long curCount = _indexers[0].FullPointsCnt;
			if (ParamsIsAvailable)
			{
				if (!ParamsIsValid || curCount == 0)
				{
					_startTime = startTime;
					_dT = dT;
				}
			}
			else if (!ParamsIsValid)
			{
				// Cannot work without this params
				return 0;
			}

			// An empty list stores nothing, though the parameters above may already have been
			// updated.
			if (samples.Count == 0)
				return 0;

			// On the first write the vertical range is reset to NaN, so the first real sample sets
			// it.
			if (_indexers[0].FullPointsCnt == 0)
			{
				_dataRect.Top = _dataRect.Bottom = double.NaN;
				_dataRect.Left = _startTime;
			}
			for (int i = 0; i < samples.Count; i++)
			{
				// Discontinuity markers are left out of the value range.
				if (!samples[i].IsDiscontinuity)
				{
					if (double.IsNaN(_dataRect.Top) || samples[i].ValueMax > _dataRect.Top)
						_dataRect.Top = samples[i].ValueMax;
					if (double.IsNaN(_dataRect.Bottom) || samples[i].ValueMin < _dataRect.Bottom)
						_dataRect.Bottom = samples[i].ValueMin;
				}
			}

			// Layer 0 gets the packet with the point count from before this batch, plus the whole
			// layer list so upper layers can be updated. A false return latches the write fault; a
			// later success clears it and raises the restored event.
			try
			{
				// Saving the data
				if (!_GetMyLowIndexer().AddSamples(
					new DataPacket_DataSampleFixProb(_startTime, _dT, curCount, samples), _indexers))
				{
					if (!_fileWriteFault)
					{
						_fileWriteFault = true;
						RaiseWriteMsg = true;
					}
				}
				else if (_fileWriteFault) // If writing is restored
				{
					_fileWriteFault = false;
					RaiseRestoreMsg = true;
				}

				// Updating the boundaries of the visible fragment
				this._dataRect.Right = _startTime + _dT * (_indexers[0].FullPointsCnt - 1);

				// The batch size is counted once the layer call returns, whether it reported
				// success or failure.
				storedCnt += (uint)samples.Count;
			}
			catch
			{
				RaiseReadFault = !_fileReadFault;
				_fileReadFault = true;
			}
		}

		// DataChanged fires after the lock is released, even when writing failed.
		_RaiseDataChanged();
		if (RaiseReadFault)
			_RaiseFileReadFault();
		if (RaiseWriteMsg)
			_RaiseFileWriteFault();
		else if (RaiseRestoreMsg)
			_RaiseFileWriteRestored();

		return storedCnt;
	}
	
	public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);

	/// <summary>
	/// Walks every raw sample, rebuilding the range each upper-layer entry should hold, and throws
	/// with the current point on the first mismatch. progressFunc is called every million points,
	/// and returning false stops the walk early.
	/// </summary>
	public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
	{
		SignalLayerFixedFreqProbValLow LowIndexer = _GetMyLowIndexer();
		// Slot 0 stays null; upper layers are reached as OtherIndexers[level + 1].
		SignalLayerFixedFreqProbValIndexer[] OtherIndexers = new SignalLayerFixedFreqProbValIndexer[_indexers.Count];
		for(int i = 1; i < _indexers.Count; i++)
			OtherIndexers[i] = _indexers[i] as SignalLayerFixedFreqProbValIndexer;

		DataRangeFixProb[] sampleRanges = new DataRangeFixProb[_indexers.Count];
		for(int i = 0; i < _indexers.Count; i++)
			sampleRanges[i] = DataRangeFixProb.CreateNaN();

		long curPoint = 0;
		sampleRanges[0] = DataRangeFixProb.CreateNaN();

		bool RaiseReadFault = false;
		try
		{
			// Every million points the page lock is dropped and retaken so the cache can unload
			// pages between chunks.
			long nextProgressRepStep = Math.Min(1000000, LowIndexer.FullPointsCnt);
			FileMapperCache.Inst.LockPageUnload();
			while(curPoint < LowIndexer.FullPointsCnt)
			{
				if (curPoint >= nextProgressRepStep)
				{
					FileMapperCache.Inst.UnlockPageUnload();
					FileMapperCache.Inst.LockPageUnload();

					nextProgressRepStep = Math.Min(nextProgressRepStep + 1000000, LowIndexer.FullPointsCnt);
					if (progressFunc != null && !progressFunc(curPoint))
						break;
				}

				// For the lowest indexer, incrementing until upper indexer mest next unverified sample
				for (int i = 0; i < LowIndexer.GetIndexCompression(); i++)
				{
					// Fill the lowest indexer statistic
					DataSampleFixProb point = LowIndexer.GetSample(curPoint);
					// Accumulates one group of compression-count raw samples into the level 0
					// range.
					sampleRanges[0].Union(_startTime + _dT * curPoint, ref point);
					curPoint++;

					if (curPoint >= LowIndexer.FullPointsCnt)
						break;
				}
				// Calling UpdateIndexers to make upper indexers valid until curPoint
				long ind = (curPoint - 1)/ LowIndexer.GetIndexCompression();
				// level ends at the highest layer whose accumulator was finished; accumulators at
				// and below it are reset after the climb, higher ones keep collecting.
				int level = 0;
				for (; level + 1 < OtherIndexers.Length; )
				{
					// Checking height indexer
					DataRangeFixProb binaryCheckResult = OtherIndexers[level + 1].GetRangeX(ind);
					// The stored entry must match the recomputed range exactly in min and max time
					// and value and in average.
					if (binaryCheckResult.MaxSample.Time != sampleRanges[level].MaxSample.Time ||
						binaryCheckResult.MaxSample.Value != sampleRanges[level].MaxSample.Value ||
						binaryCheckResult.MinSample.Time != sampleRanges[level].MinSample.Time ||
						binaryCheckResult.MinSample.Value != sampleRanges[level].MinSample.Value ||
						binaryCheckResult.Average  != sampleRanges[level].Average )
						throw new Exception(string.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), curPoint));

					// The checked entry is folded into the next level's accumulator.
					sampleRanges[level + 1].Union(ref binaryCheckResult);

					// Check if range will be full. From checking loop enf if not.
					if (curPoint < LowIndexer.FullPointsCnt && (ind + 1) % OtherIndexers[level + 1].GetIndexCompression() != 0)
						break;

					// Shifting to upper indexer
					level++;
					ind /= OtherIndexers[level].GetIndexCompression();
				}

				// Cleanup indexers statistic that were completed
				while (level >= 0)
					sampleRanges[level--] = DataRangeFixProb.CreateNaN();
			}
		}
		catch
		{
			// The fault is latched and the exception rethrown; the event fires in finally after
			// the page lock is released.
			RaiseReadFault = !_fileReadFault;
			_fileReadFault = true;
			throw;
		}
		finally
		{
			FileMapperCache.Inst.UnlockPageUnload();
			if (RaiseReadFault)
				_RaiseFileReadFault();
		}
	}

	/// <summary>
	/// Fills an empty signal from stored files: reads the header, applies its config, streams raw
	/// samples in batches of 100000 through AddSamples, then writes a restore note to logLine. On
	/// any failure every layer is disposed and its files deleted.
	/// </summary>
	public override void ImportFromFile(string sourcePathAndFileMask, Boolean allowEmptyFile, OnRestoreProgressUpdate RestoreProgressUpdate, out string logLine)
	{
		// Import is only allowed into a signal that has no points.
		if (PointsCnt > 0)
		{
			logLine = LocalizableResources.GetString("Sig_RstrErr_InvalidDestSignal");
			throw new Exception(logLine);
		}

		logLine = "";
		bool logLineComplex = false;
		long CachedDataLen = 0;
		long CachedDataLenU = 0;

		FileMapperStorage_DataSampleFixProb HeaderDataFile = null;

		bool unlockPageUnload = false;
		try
		{
			// Prepairing indexer filename masks for restoring
			sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");

			// Reloading header data file (header file mast to be loaded by now)
			Int64 storedPointsCnt;
			Int64 dataFilePointsCnt;
			Byte[] storedExData;
			// The mask's {0} placeholder was rewritten to 0{0} before this open.
			HeaderDataFile = FileMapperStorage<DataSampleFixProb, FileMapperStorage_DataSampleFixProb>.OpenStorageForRestore(sourcePathAndFileMask, out storedPointsCnt, out dataFilePointsCnt, out storedExData);

			int readPtr = 0;
			// A damaged header, trailing bytes or a zero stored count only adds a warning. The
			// import then continues with the current start time and dT, which ApplyStoredConfig
			// may already have overwritten before rejecting the header.
			if (!ApplyStoredConfig(storedExData, ref readPtr) ||
				readPtr != storedExData.Length ||
				storedPointsCnt == 0)
			{
				// If headers are damaged, use parameters from signal creation
				logLine = string.Format(LocalizableResources.GetString("Sig_RstrErr_HeaderDamaged"), Name);
				if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
					throw new Exception(logLine);
			}

			// A zero stored count forces the restore note.
			if (storedPointsCnt == 0)
				logLineComplex = true;

			if (dataFilePointsCnt > 0)
			{
				// Restoring samples predecessors
				long ReadedSamples = 0;
				List<DataSampleFixProb> samples = new List<DataSampleFixProb>(100000);
				// unlockPageUnload tracks whether the page lock is held. The lock is released
				// before each AddSamples call and retaken for the next batch, where the iterator
				// must be refreshed first.
				FileMapperCache.Inst.LockPageUnload();
				unlockPageUnload = true;
				FileMapperStorage<DataSampleFixProb, FileMapperStorage_DataSampleFixProb>.PointerInFile MyIterator = HeaderDataFile.GetPointIterator(0);
				while (ReadedSamples < dataFilePointsCnt)
				{
					if (!unlockPageUnload)
					{
						FileMapperCache.Inst.LockPageUnload();
						unlockPageUnload = true;
						MyIterator.UpdatePointerAfterCacheOptimize();
					}

					long BatchSize = Math.Min(100000, dataFilePointsCnt - ReadedSamples);
					samples.Clear();
					DataSampleFixProb sample = DataSampleFixProb.Discontinuity;
					Exception secondaryException = null;
					try
					{
						for (long i = 0; i < BatchSize; i++)
						{
							if (!MyIterator.GetCurPoint(ref sample))
							{
								// An unreadable sample or the end of data cuts the expected count
								// to what was read, which ends the outer loop.
								dataFilePointsCnt = ReadedSamples;
								break;
							}
							samples.Add(sample);
							ReadedSamples++;

							if (!MyIterator.MoveNext())
							{
								dataFilePointsCnt = ReadedSamples;
								break;
							}
						}
					}
					catch (Exception e)
					{
						// A read error is held until the samples read so far are stored and the
						// page lock released, then rethrown.
						secondaryException = e;
					}
					FileMapperCache.Inst.UnlockPageUnload();
					unlockPageUnload = false;

					// A short batch or a refused write gives a count other than BatchSize: a batch
					// of 100000 cut at 60000 marks the log.
					if (AddSamples(samples) != BatchSize)
						logLineComplex = true;

					// Progress is reported in bytes, from the samples read times the
					// DataSampleProb size.
					CachedDataLenU = ReadedSamples * DataSampleProb.SizeOfStatic();
					if (CachedDataLenU - CachedDataLen > 2000000)
					{
						if (RestoreProgressUpdate != null)
							RestoreProgressUpdate(CachedDataLenU);
					}

					if (secondaryException != null)
						throw secondaryException;
				}
			}

			// An empty result is an error unless allowEmptyFile is set.
			if (PointsCnt == 0 && !allowEmptyFile)
				throw new Exception(
					LocalizableResources.GetString("Sig_RstrErr_EmptySignalFile"));

			if (logLineComplex || storedPointsCnt != PointsCnt)
			{
				if (logLine.Length > 0)
					logLine += "\r\n";

				logLine += string.Format(LocalizableResources.GetString("Sig_RstrInf_SignalRestored"),
					Name);

				// With no stored count, the count found in the data file stands in for comparison.
				if (storedPointsCnt == 0)
					storedPointsCnt = dataFilePointsCnt;

				if (storedPointsCnt != PointsCnt)
				{
					// E.g. 1000 stored and 950 restored reports 50 points that could not be
					// restored.
					if (storedPointsCnt > PointsCnt)
						logLine += "(" + string.Format(
							LocalizableResources.GetString("Sig_RstrInf_NotRestorablePointsInfo"),
							storedPointsCnt - PointsCnt) +
							")";
					else
						logLine += "(" + string.Format(
							LocalizableResources.GetString("Sig_RstrInf_AdditionalRestoredPointsInfo"),
							PointsCnt - storedPointsCnt) +
							")";
				}
			}
		}
		catch
		{
			// Deleting all used files
			List<string> filenamesToDel = UsedFiles;
			// The file list is taken before the layers are disposed and cleared under the write
			// lock. Each file is then deleted with errors ignored, and the original exception is
			// rethrown.
			using (new SetLockRW(_locker, SetLockRW.Access.Write))
			{
				foreach (SignalLayerFixedFreq I in _indexers)
					I.Dispose();
				_indexers.Clear();
			}
			foreach (string filenameToDel in filenamesToDel)
				try
				{
					File.Delete(filenameToDel);
				}
				catch
				{
				}

			throw;
		}
		finally
		{
			// Releases the page lock only if a batch still holds it, and always disposes the
			// header storage.
			if (unlockPageUnload)
				FileMapperCache.Inst.UnlockPageUnload();
			unlockPageUnload = false;

			if (HeaderDataFile != null)
				HeaderDataFile.Dispose();
		}
	}

}

}
