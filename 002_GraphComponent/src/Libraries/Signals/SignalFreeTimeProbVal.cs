/*
 * Keeps a signal of time-stamped samples, each with a minimum, maximum and average value, in a
 * stack of layers. Layer 0 holds the raw samples and each higher layer holds ranges built over the
 * layer below. AddSamples appends data and sets late samples aside, and the graph, table and
 * search methods read through the top layer to find indexes and read values from layer 0. The
 * _locker read/write lock guards the layer list, _dataRect and the last-point and fault fields,
 * and every layer access is wrapped in FileMapperCache LockPageUnload/UnlockPageUnload. Read and
 * write faults are latched in flags, and their events are raised only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Libraries.Signals
{
    /// <summary>
    /// Layer 0 is always a SignalLayerProbValLow and every higher layer is a
    /// SignalLayerProbValIndexer, so the casts used throughout depend on CreateLayer building them
    /// in that order.
    /// </summary>
    public class SignalFreeTimeProbVal : Signal<SignalLayerFreeTime>, IDataSourceWithProbPoint
    {
        /// <summary>
        /// Newest accepted sample, used as the chronological threshold in AddSamples. The
        /// negative-infinity discontinuity stands for "nothing added yet", so any first sample is
        /// later than it.
        /// </summary>
        protected DataSampleProb _LastAddedPoint = DataSampleProb.CreateDiscontinuity(double.NegativeInfinity);
        /// <summary>
        /// Cached cast of _indexers[0], filled lazily by _GetMyLowIndexer or directly by the
        /// CreateNew* factories.
        /// </summary>
        private SignalLayerProbValLow _MyLowIndexer = null;

        /// <summary>
        /// Protected, so instances come only from OpenSignal and the CreateNew* factories, which
        /// also run the matching Init* call.
        /// </summary>
        protected SignalFreeTimeProbVal(string name, string group, string fileNameMask) : base(name, group, fileNameMask)
        { }

        /// <summary>
        /// The first layer created has no previous layer and becomes the sample-holding low layer.
        /// Each later call builds an indexer over the layer passed in, which yields the layer 0 /
        /// higher-layer layout the rest of the class casts to.
        /// </summary>
        protected override SignalLayerFreeTime CreateLayer(string fileNameMask, SignalLayerFreeTime previousIndexer,
            LoadReason reason, int pointsCntBeforeFirstStore, out bool somePointsWasAutoRestored)
        {
            if (previousIndexer == null)
                return new SignalLayerProbValLow(fileNameMask, reason, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
            else
                return new SignalLayerProbValIndexer(fileNameMask, previousIndexer, reason, true, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
        }

        protected override void RestoreIndexersRecursive()
        {
            // In-place restore is switched on for the bottom storage before the rebuild, and
            // VerifyThatAutoRestoreModeEnded switches it off again on every layer.
            _indexers[0].Storage.InplaceRestoreModeActivated = true;
            // The bottom layer gets the whole layer list so it can rebuild the indexers above it
            // from its own samples.
            _indexers[0].RestoreIndexersRecursive(_indexers);
        }

        protected override void VerifyThatAutoRestoreModeEnded()
        {
            // Clears the in-place restore flag on each layer that still has it, so no layer stays
            // in restore mode after opening.
            foreach (SignalLayerFreeTime layer in _indexers)
                if (layer.Storage.InplaceRestoreModeActivated)
                    layer.Storage.InplaceRestoreModeActivated = false;
        }

        /// <summary>
        /// On any failure the partly opened signal is disposed and the original exception is
        /// rethrown with a bare throw, keeping its stack trace.
        /// </summary>
        static public SignalFreeTimeProbVal OpenSignal(string name, string group,
            string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            SignalFreeTimeProbVal signal = null;
            try
            {
                signal = new SignalFreeTimeProbVal(name, group, FileNameMask);
                signal.InitOpenSignal(AllowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);
                return signal;
            }
            catch
            {
                // signal is still null when the constructor itself threw, so there is nothing to
                // dispose.
                if (signal != null)
                    signal.Dispose();
                throw;
            }
        }

        protected override void InitOpenSignal(bool allowTestResume, int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            base.InitOpenSignal(allowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);

            // Re-seeds the chronological threshold from the last stored sample, so samples
            // appended after reopening must be later than what the file already holds.
            SignalLayerProbValLow myIndexer = _GetMyLowIndexer();
            // FullPointsCnt - 1 is the index of the last raw sample, e.g. 500 stored points give
            // index 499.
            if (PointsCnt > 0)
                _LastAddedPoint = myIndexer.GetSample(myIndexer.FullPointsCnt - 1, false);
            else
                _LastAddedPoint = DataSampleProb.CreateDiscontinuity(double.NegativeInfinity);
        }

        /// <summary>
        /// Unlike the file-opening path, this sets _MyLowIndexer straight after init instead of
        /// waiting for the lazy lookup.
        /// </summary>
        static public SignalFreeTimeProbVal CreateNewSignal(string name, string group,
            string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            SignalFreeTimeProbVal signal = new SignalFreeTimeProbVal(name, group, FileNameMask);
            signal.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
            signal._MyLowIndexer = signal._indexers[0] as SignalLayerProbValLow;
            return signal;
        }

        /// <summary>
        /// An empty file mask and zero points before the first store make this a memory-only
        /// signal; Type then carries the Memory flag.
        /// </summary>
        static public SignalFreeTimeProbVal CreateNewSignalMemoryBased(string name, string group,
            double sensorMin, double sensorMax)
        {
            SignalFreeTimeProbVal signal = new SignalFreeTimeProbVal(name, group, "");
            signal.InitNewSignal(sensorMin, sensorMax, 0);
            signal._MyLowIndexer = signal._indexers[0] as SignalLayerProbValLow;
            return signal;
        }

        /// <summary>
        /// NaN sensor limits are passed when the caller has no known sensor range.
        /// </summary>
        static public SignalFreeTimeProbVal CreateNewSignal(string name, string group,
            string FileNameMask, int pointsCntForFirstStore)
        {
            return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }

        static public SignalFreeTimeProbVal CreateNewSignalMemoryBased(string name, string group)
        {
            return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
        }

        #region Public, but internally used, data access

        /// <summary>
        /// Combines the FreeTimeProbVal kind with the Memory flag by bitwise OR, so callers test
        /// the bits rather than compare equality.
        /// </summary>
        override public SignalType Type
        {
            get
            {
                SignalType type = SignalType.FreeTimeProbVal;
                if (IsMemoryBased)
                    type = type | SignalType.Memory;
                return type;
            }
        }

        /// <summary>
        /// Returns false only when no layer exists. An empty but initialised signal returns true
        /// with the negative-infinity discontinuity sentinel, so callers must check IsDiscontinuity
        /// as well.
        /// </summary>
        public bool TryGetLastSample(out DataSampleProb sample)
        {
            if (_indexers.Count == 0)
            {
                sample = DataSampleProb.Discontinuity;
                return false;
            }
            else
            {
                sample = _LastAddedPoint;
                return true;
            }
        }

        /// <summary>
        /// Rebuilds _dataRect from an aggregate over the whole time axis and cross-checks that
        /// every layer spans the same first and last time. Any mismatch or exception marks the
        /// signal as having a read fault and returns false.
        /// </summary>
        protected override bool UpdateBoundsInfo()
        {
            bool byFileError = false;
            bool ok = true;

            using (new SetLockRW(_locker, SetLockRW.Access.Write))
                try
                {
                    FileMapperCache.Inst.LockPageUnload();
                    bool somePointsLoaded;
                    // Infinite fuzzy limits make the top layer aggregate every stored point.
                    FuzzyPoint fpMin = new FuzzyPoint(double.NegativeInfinity);
                    FuzzyPoint fpMax = new FuzzyPoint(double.PositiveInfinity);
                    DataRangeProb dataPressure =
                        _indexers[_indexers.Count - 1].CreateDataRangeProb(ref fpMin, ref fpMax,
                            _indexers, out somePointsLoaded);
                    // When the range call reports somePointsLoaded, the bounds are reset to an
                    // all-NaN rectangle instead of using a partial aggregate.
                    if (somePointsLoaded)
                        _dataRect = new RectD();  //NaN-s
                    else
                    {
                        _dataRect = new RectD(dataPressure.MinTime, dataPressure.MaxTime,
                            dataPressure.MinSample.Value, dataPressure.MaxSample.Value);

                        // Time limits are taken from the first and last raw samples of layer 0,
                        // and every indexer layer must agree with them.
                        SignalLayerProbValLow layer1 = _GetMyLowIndexer();
                        double minT = layer1.GetSample(0, true).Time;
                        double maxT = layer1.GetSample(_indexers[0].FullPointsCnt - 1, true).Time;
                        // Non-finite end times are treated as a damaged file, and the
                        // FileLoadException is turned into a read fault by the catch below.
                        if (double.IsNaN(minT) || double.IsInfinity(minT) || double.IsNaN(maxT) || double.IsInfinity(maxT))
                            throw new FileLoadException();

                        // For each indexer layer, its first range must start at minT and its last
                        // range must end at maxT. For example, raw samples spanning 1.0 to 9.0
                        // need every layer's outer ranges to reach exactly 1.0 and 9.0.
                        for (int j = 1; j < _indexers.Count; j++)
                        {
                            SignalLayerProbValIndexer layerJ = _indexers[j] as SignalLayerProbValIndexer;
                            if (minT != layerJ.GetRangeX(0).MinTime || maxT != layerJ.GetRangeX(layerJ.ThisIndexerPointsCnt - 1).MaxTime)
                                throw new FileLoadException();
                        }
                    }
                }
                catch
                {
                    // byFileError is true only on the transition into the fault state, so the
                    // fault event fires once per fault rather than on every failed call.
                    byFileError = !_fileReadFault;
                    _fileReadFault = true;
                    ok = false;
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }

            // Raised after the write lock is released, so handlers can call back into the signal.
            if (byFileError)
                _RaiseFileReadFault();

            return ok;
        }

        #endregion

        #region Data specific to timed signal

        /// <summary>
        /// The last-point reset and the base clear run under one write lock. The base is told not
        /// to notify, and the change event is raised once after the lock is released.
        /// </summary>
        public override bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
        {
            bool ok = true;

            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                _LastAddedPoint = DataSampleProb.CreateDiscontinuity(double.NegativeInfinity);
                ok = base.Clear(sensorMin, sensorMax, false);
            }

            if (notifyDataChanged)
                _RaiseDataChanged();

            return ok;
        }

        /// <summary>
        /// Builds one or more GraphSampleProb entries per pixel column of xAxis, then applies
        /// Transform. It returns false with an emptied array on a read fault or abort.
        /// </summary>
        public virtual bool GetGraphData(IAxis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
        {
            bool byFileError = false;
            bool ok = false;

            try
            {
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    // These early returns report true, but ok is still false, so the finally block
                    // resizes data to length 0. The caller therefore gets success with no points.
                    if (_disposed == true)
                        return true;
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue)
                        return true;

                    int szX = xAxis.Length;
                    if (szX == 0)
                        return true; //Telling FastGraph to ignore request.
                    if (_indexers.Count <= 0)
                        return true;

                    // Capacity of two entries per column covers the common case where a column
                    // adds a connecting point besides its own range.
                    List<GraphSampleProb> tmpData = new List<GraphSampleProb>(szX * 2);

                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        _InternalGetGraphData(xAxis, asyncAbort, ref tmpData);
                        ok = true;
                    }
                    catch
                    {
                        byFileError = !_fileReadFault;
                        _fileReadFault = true;
                        ok = false;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();

                    // An abort raised during the fill makes the result false even when no
                    // exception occurred, and the finally block then empties data.
                    ok = ok && !asyncAbort.Aborted;
                    if (ok)
                    {
                        Array.Resize(ref data, tmpData.Count);
                        tmpData.CopyTo(data, 0);
                        Transform.ListTransform(data);
                    }
                }
            }
            finally
            {
                if (ok == false)
                    Array.Resize(ref data, 0);

                if (byFileError)
                    _RaiseFileReadFault();
            }

            return ok;
        }


        // <summary>Wraps (Converts) probabilistic result into shitty probability-ignorant variant.</summary>
        // <remarks>Only for the compatibility with pre-probabilistic FastGraph.</remarks>
        public override bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            // Same flow as the probabilistic overload, including the
            // early-return-true-with-empty-data behaviour, but each result is reduced to screen
            // position plus min and max points. The average and the range flag are dropped.
            bool byFileError = false;
            bool ok = false;

            try
            {
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (_disposed == true)
                        return true;
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue)
                        return true;

                    int szX = xAxis.Length;
                    if (szX == 0)
                        return true; //Telling FastGraph to ignore request.
                    if (_indexers.Count <= 0)
                        return true;

                    List<GraphSample> tmpData = new List<GraphSample>(szX * 2);

                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        // The probabilistic fill is done first and then copied, so both
                        // GetGraphData overloads share one drawing algorithm.
                        List<GraphSampleProb> prob_data = new List<GraphSampleProb>(xAxis.Length + 2);
                        _InternalGetGraphData(xAxis, asyncAbort, ref prob_data);

                        if ((prob_data == null) || (prob_data.Count <= 0) || asyncAbort.Aborted)
                            tmpData.Clear();
                        else
                        {
                            if (tmpData.Capacity < prob_data.Count)
                                tmpData.Capacity = prob_data.Count;

                            tmpData.Clear();
                            // Each probabilistic column maps to exactly one GraphSample, so the
                            // output count equals prob_data.Count.
                            foreach (GraphSampleProb psprob in prob_data)
                                tmpData.Add(new GraphSample(psprob.ScreenPosX, psprob.MinPoint, psprob.MaxPoint));
                        }

                        ok = true;
                    }
                    catch
                    {
                        byFileError = !_fileReadFault;
                        _fileReadFault = true;
                        ok = false;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();

                    ok = ok && !asyncAbort.Aborted;
                    if (ok)
                    {
                        Array.Resize(ref data, tmpData.Count);
                        tmpData.CopyTo(data, 0);
                        Transform.ListTransform(data);
                    }
                }
            }
            finally
            {
                if (ok == false)
                    Array.Resize(ref data, 0);

                if (byFileError)
                    _RaiseFileReadFault();
            }

            return ok;
        }

        /// <summary>
        /// Walks the pixel columns of xAxis left to right. For each column it asks the top layer to
        /// aggregate the samples whose times fall in that column, resuming from the index where the
        /// previous column stopped. Extra single-sample points are inserted around gaps and column
        /// edges so lines connect to the real samples. All times are shifted by
        /// XAxisAdditionalOffset on output and unshifted for lookups.
        /// </summary>
        internal void _InternalGetGraphData(IAxis xAxis, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples)
        {
            // Stored times exclude this offset, so axis values are converted back by subtracting
            // it and sample times are shifted forward by adding it.
            double xAxisOffset = XAxisAdditionalOffset;

            SignalLayerProbValLow myIndexer = _GetMyLowIndexer();
            SignalLayerFreeTime topIndexer = _indexers[_indexers.Count - 1];

            // Time at the left edge of the view in stored-time units.
            double prevPointTime = xAxis.MinValue - xAxisOffset;

            // startPointIdx is the first sample at or after the left edge. It is also the cursor
            // that CreateDataRangeProb advances through its out parameter in the loop below.
            long startPointIdx = topIndexer.FindPointIndexByTime(prevPointTime);
            if (asyncAbort.Aborted)
                return;

            DataSampleProb prevSample;
            // The sample just left of the view, if any, is drawn first so the line enters from the
            // left edge instead of starting at the first visible sample.
            if (startPointIdx > 0)
                prevSample = myIndexer.GetSample(startPointIdx - 1, true);
            else
                prevSample = DataSampleProb.Discontinuity;
            // prevIsDisc tracks whether the last emitted state was a break. graphPointAwaits is
            // true while the previous column produced a plotted point.
            bool prevIsDisc = prevSample.IsDiscontinuity;
            bool graphPointAwaits = (!prevIsDisc);
            if (graphPointAwaits)
            {
                // The off-screen position is floored and clamped at short.MinValue so a very
                // distant earlier sample still converts to a usable int.
                int screenPos = (int)(Math.Max(short.MinValue, Math.Floor(xAxis.ValueToScreen(prevSample.Time + xAxisOffset))));
                data_samples.Add(new GraphSampleProb(screenPos, new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMin),
                    new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMax), prevSample.ValueAverage, false));
            }


            // Each column boundary is fuzzed by a third of a pixel either side. For column 0 the
            // window edge is ScreenToValue(0) with limits ScreenToValue(-1/3) and
            // ScreenToValue(1/3).
            FuzzyPoint curTimeFP;
            curTimeFP.Value = xAxis.ScreenToValue(0) - xAxisOffset;
            curTimeFP.FuzzyMin = xAxis.ScreenToValue(0 - 0.3333333333333333) - xAxisOffset;
            curTimeFP.FuzzyMax = xAxis.ScreenToValue(0 + 0.3333333333333333) - xAxisOffset;
            // The previous column's sample count starts at 1. A discontinuity sets it to 0, and
            // the gap logic only adds a connecting point when it exceeds 1.
            long prevSpreadCnt = 1; //Not zero, to draw the first point.
            for (int idxX = 0; idxX < xAxis.Length; idxX++)
            {
                // The cursor left by the previous column becomes this column's start. Once it
                // passes the last raw sample, no columns to the right can contain data.
                long currentPointIdx = startPointIdx;
                if (currentPointIdx >= myIndexer.FullPointsCnt)
                    break;

                // The right boundary of column idxX is the left boundary of column idxX + 1, so
                // adjacent columns share edges and no sample is counted twice.
                double nextPointTime = xAxis.ScreenToValue(idxX + 1) - xAxisOffset;
                FuzzyPoint nextTimeFP;
                nextTimeFP.Value = nextPointTime;
                nextTimeFP.FuzzyMin = xAxis.ScreenToValue((idxX + 1) - 0.3333333333333333) - xAxisOffset;
                nextTimeFP.FuzzyMax = xAxis.ScreenToValue((idxX + 1) + 0.3333333333333333) - xAxisOffset;

                bool somePointsLoaded;
                // Aggregates samples from currentPointIdx within the fuzzy window and returns in
                // startPointIdx the index of the first sample not consumed. startPointIdx -
                // currentPointIdx is the number of samples in this column.
                DataRangeProb dataRange =
                    topIndexer.CreateDataRangeProb(ref curTimeFP, ref nextTimeFP,
                        _indexers, currentPointIdx, out startPointIdx, out somePointsLoaded);
                if (asyncAbort.Aborted)
                    return;

                // A column that reports somePointsLoaded produces nothing, and the next drawn
                // column then takes the reconnection path below.
                if (somePointsLoaded)
                    graphPointAwaits = false;
                else if (dataRange.IsDiscontinuity)
                {
                    // A discontinuity resets the spread so no connecting point is drawn from
                    // before the break.
                    prevSpreadCnt = 0;
                    graphPointAwaits = false;
                    prevIsDisc = true;
                }
                else
                {
                    // Entered only on the first drawn column after a discontinuity or a
                    // somePointsLoaded column, and only when earlier samples exist.
                    if ((!graphPointAwaits) && (currentPointIdx > 0))
                    {
                        // After a break, a discontinuity marker is placed midway between the last
                        // emitted position and this column. For example, a last point at 10 and
                        // idxX 20 give 15.
                        if (prevIsDisc)
                        {
                            int newScreenPos = idxX;
                            if (data_samples.Count > 0)
                                newScreenPos = (newScreenPos + data_samples[data_samples.Count - 1].ScreenPosX) / 2;
                            data_samples.Add(GraphSampleProb.Discontinuity(newScreenPos));
                        }
                        else
                        {
                            // If the column before the gap held several samples, the last raw
                            // sample before this column is added at its own screen position so the
                            // line resumes from a real point. Negative positions are dropped.
                            if ((data_samples.Count > 0) && (prevSpreadCnt > 1))
                            {
                                prevSample = myIndexer.GetSample(currentPointIdx - 1, true);
                                int screenPos = (int)(xAxis.ValueToScreenSaturated(prevSample.Time + xAxisOffset));
                                if (screenPos >= 0)
                                    data_samples.Add(new GraphSampleProb(screenPos, new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMin),
                                        new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMax), prevSample.ValueAverage, false));
                            }
                            // When this column holds more than one sample, its first raw sample is
                            // emitted at idxX before the aggregated range.
                            if (startPointIdx > currentPointIdx + 1)
                            {
                                prevSample = myIndexer.GetSample(currentPointIdx, true);
                                data_samples.Add(new GraphSampleProb(idxX, new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMin),
                                    new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMax), prevSample.ValueAverage, false));
                            }
                        }
                    }
                    // The column's aggregate point, flagged as a range when it covers two or more
                    // samples. For example, cursor 40 to 43 covers three samples, so the flag is
                    // true.
                    data_samples.Add(new GraphSampleProb(idxX,
                        new PointD(dataRange.MinSample.Time + xAxisOffset, dataRange.MinSample.Value),
                        new PointD(dataRange.MaxSample.Time + xAxisOffset, dataRange.MaxSample.Value),
                        dataRange.Average, (startPointIdx - currentPointIdx > 1) ));
                    graphPointAwaits = true;
                    prevIsDisc = false;
                    // The spread is stored for the next gap check, e.g. 3 in the example above.
                    prevSpreadCnt = startPointIdx - currentPointIdx;
                }
                // The right edge of this column becomes the left edge of the next one, reusing the
                // fuzzy limits already computed.
                curTimeFP = nextTimeFP;
                prevPointTime = nextPointTime;
            }

            //Make sure, that last graph point didn't miss last samples of signal
            if ((startPointIdx > 0) && (data_samples.Count > 0) && (!prevIsDisc) &&
                (data_samples[data_samples.Count - 1].IsRange))
            {
                // startPointIdx - 1 is the last sample consumed by the loop. It is added as its
                // own point when it lands right of screen position 0, so a trailing range column
                // ends on an actual sample.
                prevSample = myIndexer.GetSample(startPointIdx - 1, true);
                int screenPos = (int)(xAxis.ValueToScreenSaturated(prevSample.Time + xAxisOffset));
                if (screenPos > 0)
                    data_samples.Add(new GraphSampleProb(screenPos, new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMin),
                        new PointD(prevSample.Time + xAxisOffset, prevSample.ValueMax), prevSample.ValueAverage, false));
            }

            // If the last column drew nothing and samples remain past the view, the next sample is
            // added beyond the right edge so the line leaves the view instead of stopping short.
            if ((!graphPointAwaits) && (!prevIsDisc) && (startPointIdx < myIndexer.FullPointsCnt))
            {
                DataSampleProb nextSample = myIndexer.GetSample(startPointIdx, true);
                int screenPos = (int)(Math.Min(int.MaxValue, xAxis.ValueToScreen(nextSample.Time + xAxisOffset)));
                data_samples.Add(new GraphSampleProb(screenPos, new PointD(nextSample.Time + xAxisOffset, nextSample.ValueMin),
                    new PointD(nextSample.Time + xAxisOffset, nextSample.ValueMax), nextSample.ValueAverage, false));
            }
        }

        /// <summary>
        /// The overload without a goal requests RequestGoal.Average.
        /// </summary>
        public override bool GetTableData(long index, int count, ref DataSample[] data)
        {
            return GetTableData(index, count, RequestGoal.Average, ref data);
        }
        /// <summary>Wraps (Converts) probabilistic result into shitty probability-ignorant variant.</summary>
        /// <param name="valueType">If sample is elementary (non-range), it will be function-ed as array {Min, Max, Average}.</param>
        /// <remarks>Only for the compatibility with pre-probabilistic FastGraph.</remarks>
        public bool GetTableData(long index, int count, RequestGoal valueType, ref DataSample[] data)
        {
            // Reads count raw samples starting at index from layer 0 as DataSample values, then
            // applies Transform and the time offset to the result.
            bool ok = true;
            bool byFileError = false;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                data = null;
                // Because data was just set to null, an out-of-range index always yields a new
                // empty array with result true. index == PointsCnt is accepted and clamps count to
                // 0.
                if ((index < 0) || (index > PointsCnt))
                {
                    if (data == null)
                        data = new DataSample[0];
                    else if (data.Length != 0)
                        Array.Resize(ref data, 0);
                    return true;
                }
                // Clamps the request to the end of the signal, e.g. PointsCnt 100, index 95 and
                // count 10 read 5 samples.
                if (index + count > PointsCnt)
                    count = (int)(PointsCnt - index);

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    // The layer fills data itself, and a false return or an exception both make
                    // the whole call fail.
                    ok &= _GetMyLowIndexer().GetTableData(index, count, valueType, ref data);
                }
                catch
                {
                    ok = false;
                    byFileError = !_fileReadFault;
                    _fileReadFault = true;
                }
                FileMapperCache.Inst.UnlockPageUnload();

                if (ok)
                {
                    // The transform and time shift run only on success, and the shift is applied
                    // per sample after the transform.
                    if (!Transform.IsEmpty())
                        Transform.ListTransform(data);
                    if (XAxisAdditionalOffset != 0)
                        for (int j = 0; j < data.Length; j++)
                            data[j].ShiftTime(XAxisAdditionalOffset);
                }
            }

            if (byFileError)
                _RaiseFileReadFault();
            return ok;
        }
        /// <summary>
        /// Same bounds, clamping, fault handling and post-processing as the DataSample overload,
        /// but it returns the full probabilistic samples.
        /// </summary>
        public bool GetTableData(long index, int count, ref DataSampleProb[] data)
        {
            bool ok = true;
            bool byFileError = false;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                data = null;
                // Here too the null assignment means any out-of-range index returns a fresh empty
                // array and true.
                if ((index < 0) || (index > PointsCnt))
                {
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
                    ok &= _GetMyLowIndexer().GetTableData(index, count, ref data);
                }
                catch
                {
                    ok = false;
                    byFileError = !_fileReadFault;
                    _fileReadFault = true;
                }
                FileMapperCache.Inst.UnlockPageUnload();

                if (ok)
                {
                    if (!Transform.IsEmpty())
                        Transform.ListTransform(data);
                    if (XAxisAdditionalOffset != 0)
                        for (int j = 0; j < data.Length; j++)
                            data[j].ShiftTime(XAxisAdditionalOffset);
                }
            }

            if (byFileError)
                _RaiseFileReadFault();
            return ok;
        }

        #endregion

        #region Data specific to point-fitted signal

        /// <summary>
        /// No lock is taken here. assumeOptimizedLockCall is passed straight to the layer, and the
        /// stored time is shifted by the display offset.
        /// </summary>
        public override double GetPointTime(long nIndex, bool assumeOptimizedLockCall)
        {
            DataSampleProb dataSample = _GetMyLowIndexer().GetSample(nIndex, assumeOptimizedLockCall);
            return dataSample.Time + this.XAxisAdditionalOffset;
        }

        /// <summary>
        /// Returns the index of the first sample at or after display time x. Times at or before the
        /// data's left bound give 0, and times past its right bound give PointsCnt.
        /// </summary>
        public override long FindPointByX(double x)
        {
            bool byFileError = false;
            long toRet = 0;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                // Display times carry XAxisAdditionalOffset, and stored times do not.
                x = x - this.XAxisAdditionalOffset;

                if (x <= _dataRect.Left)
                    return 0;
                if (x > _dataRect.Right)
                    return PointsCnt;

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    // The search goes through the top layer so it can narrow down layer by layer.
                    // A read failure latches the fault and returns index 0.
                    toRet = _indexers[_indexers.Count - 1].FindPointIndexByTime(x);
                }
                catch
                {
                    byFileError = !_fileReadFault;
                    _fileReadFault = true;
                    toRet = 0;
                }
                FileMapperCache.Inst.UnlockPageUnload();
            }
            if (byFileError)
                _RaiseFileReadFault();
            return toRet;
        }

        /// <summary>
        /// Lazily casts and caches layer 0 under lock(this) rather than _locker, so it can be
        /// called whether or not the caller already holds the read/write lock.
        /// </summary>
        private SignalLayerProbValLow _GetMyLowIndexer()
        {
            lock (this)
            {
                if (_MyLowIndexer == null)
                    _MyLowIndexer = _indexers[0] as SignalLayerProbValLow;
            }
            return _MyLowIndexer;
        }

        /// <summary>
        /// Wraps a single sample in a list so it follows the same chronological, duplicate and
        /// fault handling as a batch.
        /// </summary>
        public AddSamplesResult AddSamples(DataSampleProb sample)
        {
            List<DataSampleProb> smplsTmp = new List<DataSampleProb>(1);
            smplsTmp.Add(sample);
            return AddSamples(smplsTmp);
        }

        /// <summary>
        /// Appends samples that are later than _LastAddedPoint. Earlier ones are removed from the
        /// caller's list and counted as non-chronological, and afterwards any of them found already
        /// stored are recounted as duplicates. _dataRect is widened as samples pass, and
        /// data-changed and fault events are raised after the write lock is released.
        /// </summary>
        public AddSamplesResult AddSamples(List<DataSampleProb> samples)
        {
            AddSamplesResult toRet = new AddSamplesResult();
            // An empty batch returns zero counts and raises no events.
            if (samples.Count == 0)
                return toRet;

            bool byFileWriteError = false;
            bool byFileWriteRestored = false;
            bool byFileReadError = false;

            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                // After disposal the whole batch is counted under SkippedOthers and nothing is
                // stored.
                if (_disposed)
                {
                    toRet.SkippedOthers = (uint)samples.Count;
                    return toRet;
                }


                List<DataSampleProb> dupsTmp;

                // The batch is set aside whole when both its first and last times are at or before
                // the last added time; only the end samples are tested.
                if ((samples[samples.Count - 1].Time <= _LastAddedPoint.Time) &&
                    (samples[0].Time <= _LastAddedPoint.Time))
                {
                    toRet.SkippedNonChronological = (uint)samples.Count;
                    dupsTmp = samples;
                    samples = null;
                }
                else
                {
                    // Before the first stored point, the value bounds become NaN so the first
                    // sample sets them outright.
                    if (_indexers[0].FullPointsCnt == 0)
                        _dataRect.Top = _dataRect.Bottom = double.NaN;
                    dupsTmp = new List<DataSampleProb>(samples.Count);
                    // Splits the list in place. For last time 10 and times [5,12,8,9,15], 5 is
                    // moved to dupsTmp and 12 becomes the threshold. Then 8 and 9 are moved and 15
                    // becomes the threshold, leaving samples [12,15] and dupsTmp [5,8,9].
                    for (int i = 0; i < samples.Count; i++)
                    {
                        // The inner scan collects the run of consecutive samples that are not
                        // later than the current threshold and removes it in one RemoveRange.
                        if (samples[i].Time <= _LastAddedPoint.Time)
                        {
                            int j = i + 1;
                            for (; (j < samples.Count); j++)
                                if (_LastAddedPoint.Time < samples[j].Time)
                                    break;
                            dupsTmp.AddRange(samples.GetRange(i, (j - i)));
                            samples.RemoveRange(i, (j - i));
                            toRet.SkippedNonChronological += (uint)(j - i);
                            if (samples.Count == i)
                                break;
                        }
                        // After the removal, samples[i] is the first sample later than the
                        // threshold, and it becomes the new threshold for the rest of the batch.
                        _LastAddedPoint = samples[i];

                        // Discontinuity samples advance the time threshold but do not affect the
                        // value bounds.
                        if (!_LastAddedPoint.IsDiscontinuity)
                        {
                            if (double.IsNaN(_dataRect.Top) || (_dataRect.Top < _LastAddedPoint.ValueMax))
                                _dataRect.Top = _LastAddedPoint.ValueMax;
                            if (double.IsNaN(_dataRect.Bottom) || (_LastAddedPoint.ValueMin < _dataRect.Bottom))
                                _dataRect.Bottom = _LastAddedPoint.ValueMin;;
                        }
                    }
                    // On an empty signal the time bounds collapse to the first accepted sample,
                    // and Right is moved to the last sample after the write.
                    if ((samples.Count > 0) && (_indexers[0].FullPointsCnt == 0))
                        _dataRect.Right = _dataRect.Left = samples[0].Time;

                    try
                    {
                        // samples.Count is read again after the call, and any drop from cntSent is
                        // reported as SkippedDiscontinuity.
                        uint cntSent = (uint)samples.Count;
                        if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSampleProb(samples), _indexers))
                        {
                            // A false return from the layer is a write fault. The event is raised
                            // only on the transition into the fault state, and the first later
                            // success raises the restored event instead.
                            if (!_fileWriteFault)
                            {
                                _fileWriteFault = true;
                                byFileWriteError = true;
                            }
                        }
                        else if (_fileWriteFault)
                        {
                            _fileWriteFault = false;
                            byFileWriteRestored = true;
                        }
                        // Right moves to the newest accepted time even when the write reported a
                        // fault.
                        _dataRect.Right = _LastAddedPoint.Time;
                        toRet.SamplesAdded = (uint)samples.Count;
                        toRet.SkippedDiscontinuity = (cntSent - toRet.SamplesAdded);
                    }
                    catch
                    {
                        // An exception from the layer write is treated as a read fault, not a
                        // write fault.
                        byFileReadError |= !_fileReadFault;
                        _fileReadFault = true;
                    }
                }


                // Each set-aside sample is looked up by time, and its stored neighbours are
                // compared to tell a resent sample from a genuinely out-of-order one.
                DataSampleProb[] filtTmp = null;
                uint found_deleted_dupes = 0;
                // Number of stored samples read per lookup. It starts at the count of set-aside
                // samples and shrinks on misses.
                int search_by_qty = dupsTmp.Count;
                for (int i = 0; i < dupsTmp.Count; i++)
                {

                    FileMapperCache.Inst.LockPageUnload();
                    long dup_idx;
                    bool file_read_success;
                    try
                    {
                        // Reads up to search_by_qty stored samples from the index where the
                        // set-aside sample's time would sit, limited to the set-aside samples
                        // still to check.
                        dup_idx = _indexers[_indexers.Count - 1].FindPointIndexByTime(dupsTmp[i].Time);
                        file_read_success = ((_indexers[0] as SignalLayerProbValLow).GetTableData(dup_idx,
                            Math.Min(search_by_qty, dupsTmp.Count - i), ref filtTmp));
                    }
                    catch
                    {
                        byFileReadError |= !_fileReadFault;
                        _fileReadFault = true;
                        // Leaving the loop here skips the UnlockPageUnload below, so the
                        // page-unload lock is released before leaving.
                        FileMapperCache.Inst.UnlockPageUnload();
                        break;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();
                    if (!file_read_success)
                        break;

                    // When the first stored sample there differs, the read window is halved,
                    // though never below 10, and the next set-aside sample is tried.
                    if (filtTmp == null || filtTmp.Length == 0 || filtTmp[0] != dupsTmp[i])
                    {
                        // didn't find expected
                        search_by_qty = Math.Max(search_by_qty / 2, 10);
                        continue;
                    };

                    // Consecutive set-aside samples that match consecutive stored samples are
                    // counted together, and i skips past them.
                    found_deleted_dupes += 1;
                    for (int j = 1; j < filtTmp.Length; j++)
                    {
                        if (filtTmp[j] != dupsTmp[i + 1])
                            break;
                        else
                        {
                            i += 1;
                            found_deleted_dupes += 1;
                        }
                    }
                }

                // Matched samples are moved from the non-chronological count to the duplicate
                // count, so the total skipped stays the same.
                if (found_deleted_dupes > 0)
                {
                    toRet.SkippedNonChronological -= found_deleted_dupes;
                    toRet.SkippedDuplicates += found_deleted_dupes;
                }
            }

            // Only a batch that stored something raises the data-changed event.
            if (toRet.SamplesAdded > 0)
                _RaiseDataChanged();

            if (byFileReadError)
                _RaiseFileReadFault();
            if (byFileWriteError)
                _RaiseFileWriteFault();
            else if (byFileWriteRestored)
                _RaiseFileWriteRestored();

            return toRet;
        }

        /// <summary>
        /// The callback receives the number of samples checked so far, and returning false stops
        /// the verification early.
        /// </summary>
        public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);
        /// <summary>
        /// Checks the whole layer stack from the raw samples: times must be finite and strictly
        /// increasing, and each indexer range must equal the union of the items below it. Any
        /// mismatch throws with the failing sample index, which is also latched as a read fault
        /// before the exception is rethrown.
        /// </summary>
        public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
        {
            SignalLayerProbValLow myIndexer = _GetMyLowIndexer();

            // Slot 0 stays null because layer 0 holds raw samples; indexerById[k] is layer k for k
            // at least 1.
            SignalLayerProbValIndexer[] indexerById = new SignalLayerProbValIndexer[_indexers.Count];
            for (int j = 1; j < _indexers.Count; j++)
                indexerById[j] = _indexers[j] as SignalLayerProbValIndexer;
            DataRangeProb[] values = new DataRangeProb[_indexers.Count];
            for (int j = 0; j < _indexers.Count; j++)
                values[j] = DataRangeProb.CreateNaN();

            // c counts raw samples checked, and lastPTime enforces strictly rising times.
            long c = 0;
            double lastPTime = -1;

            values[0] = DataRangeProb.CreateNaN();

            bool byFileError = false;

            try
            {
                // The page-unload lock is released and taken again every million samples, which
                // lets the cache unload pages and gives the progress callback its chance to stop.
                long nextCloseIdx = Math.Min(1000000, myIndexer.FullPointsCnt);
                FileMapperCache.Inst.LockPageUnload();
                while (c < myIndexer.FullPointsCnt)
                {
                    if (c >= nextCloseIdx)
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                        FileMapperCache.Inst.LockPageUnload();

                        nextCloseIdx = Math.Min(nextCloseIdx + 1000000, myIndexer.FullPointsCnt);
                        if (progressFunc != null)
                        {
                            if (!progressFunc(c)) //Terminate execution
                                break;
                        }
                    }

                    // Unions one group of raw samples, as many as layer 0's compression, into
                    // values[0]. The group ends early at the last sample.
                    for (long j = 0; j < (long)myIndexer.GetIndexCompression(); j++)
                    {
                        DataSampleProb pVal = myIndexer.GetSample(c, true);
                        // A non-finite time or a time not after the previous one throws with the
                        // index c in the message.
                        if (Double.IsNaN(pVal.Time) || Double.IsInfinity(pVal.Time) || (pVal.Time <= lastPTime))
                            throw new Exception(string.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), c));
                        lastPTime = pVal.Time;

                        values[0].Union(ref pVal);
                        c += 1;

                        if (c >= myIndexer.FullPointsCnt)
                            break;
                    }

                    // Index of the layer 1 range that should cover the group just read. With
                    // compression 4 and c = 8 this is 7 / 4 = 1.
                    long indexOfPrevLayPoint = (c - 1) / (long)myIndexer.GetIndexCompression();

                    int layerIdx = 0;
                    // Compares the accumulated union against the layer above, then climbs only
                    // while that layer's item closes a group. With compression 4, layer 1 item 3
                    // closes a group and leads to checking layer 2 item 0, while item 1 stops the
                    // climb.
                    for (; layerIdx + 1 < indexerById.Length; layerIdx++)
                    {
                        // values[layerIdx] is the union of everything below that should make up
                        // this range of the layer above.
                        DataRangeProb curDataRange = indexerById[layerIdx + 1].GetRangeX(indexOfPrevLayPoint);

                        if ((curDataRange.MaxTime != values[layerIdx].MaxTime) ||
                            (curDataRange.MinTime != values[layerIdx].MinTime) ||
                            (curDataRange.MaxSample != values[layerIdx].MaxSample) ||
                            (curDataRange.MinSample != values[layerIdx].MinSample) ||
                            (curDataRange.Average != values[layerIdx].Average))
                            throw new Exception(string.Format(Libraries.Signals.SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), c));
                        values[layerIdx + 1].Union(ref curDataRange);

                        // At the end of the data every partly filled layer is checked; otherwise
                        // the climb stops when the group is not yet complete.
                        if (c < myIndexer.FullPointsCnt)
                        {
                            if ((indexOfPrevLayPoint + 1) % indexerById[layerIdx + 1].GetIndexCompression() != 0)
                                break; //This laye indexer is already fullfilled, no more efforts
                        }

                        // Converts the index to the next layer up, e.g. 3 / 4 = 0.
                        indexOfPrevLayPoint /= indexerById[layerIdx + 1].GetIndexCompression();
                    }

                    // Layers whose groups were just checked start fresh unions; higher layers keep
                    // accumulating.
                    for (; layerIdx >= 0; layerIdx--) //Reset ranges of already verified layers
                        values[layerIdx] = DataRangeProb.CreateNaN();
                }
            }
            catch
            {
                // Verification failures also latch the read fault, and the exception is rethrown
                // after the finally releases the page lock.
                byFileError = !_fileReadFault;
                _fileReadFault = true;
                throw;
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();
                if (byFileError)
                    _RaiseFileReadFault();
            }
        }

        /// <summary>
        /// Requires an empty destination. It appends everything from the source, and on any failure
        /// disposes all layers and deletes the signal's files before rethrowing.
        /// </summary>
        public override AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile,
            OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
        {
            // Importing into a signal that already has points is refused, and the same message is
            // returned in logLine and thrown.
            if (PointsCnt > 0L)
            {
                logLine = SignalLocalization.localiz_RstrErr_InvalidDestSignal.GetTranslation();
                throw new Exception(logLine);
            }

            AddSamplesResult res;

            try
            {
                res = AppendFromFile(sourcePathAndFileMask, restoreProgressUpdate, out logLine);
            }
            catch
            {
                // The file list is captured before disposal, because disposing and clearing the
                // layers empties what UsedFiles can report.
                List<string> allUsedFiles = UsedFiles;

                using (new SetLockRW(_locker, SetLockRW.Access.Write))
                {
                    foreach (SignalLayerFreeTime layer in _indexers)
                        layer.Dispose();
                    _indexers.Clear();
                }

                // Each file deletion is tried independently, and delete errors are ignored so the
                // original exception is the one rethrown.
                foreach (string path in allUsedFiles)
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    { }
                throw;
            }

            // An import that added no samples fails unless the caller allows empty files.
            if ((res.SamplesAdded == 0) && (!allowEmptyFile))
                throw new Exception(SignalLocalization.localiz_RstrErr_EmptySignalFile.GetTranslation());

            return res;
        }


        /// <summary>
        /// Copies samples from a stored signal file into this signal in packets of 100000 through
        /// AddSamples, so chronology and duplicate rules apply to the restored data too. Header
        /// problems, unreadable tails and count mismatches are reported in logLine rather than
        /// thrown.
        /// </summary>
        public override AddSamplesResult AppendFromFile(string sourcePathAndFileMask,
                OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
        {
            logLine = "";

            bool somePointsDamaged = false;
            FileMapperStorage_DataSampleProb InfileStorage = null;
            bool fileCacheLocked = false;
            AddSamplesResult toRet = new AddSamplesResult();
            try
            {
                // For example, a mask like "sig_{0}.dat" becomes "sig_0{0}.dat".
                sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}"); //To keep working with memory-based signal
                long importPointsCnt;
                byte[] storedConfigData;
                InfileStorage = FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.
                    OpenStorageForRestore(sourcePathAndFileMask, out importPointsCnt, out storedConfigData);

                int configDataUsedSize = 0;
                // A config that fails to apply or does not consume the whole stored header is
                // logged as a damaged header, and reading continues.
                if (!ApplyStoredConfig(storedConfigData, ref configDataUsedSize) ||
                    (configDataUsedSize != storedConfigData.Length))
                    logLine = string.Format(SignalLocalization.localiz_RstrErr_HeaderDamaged.GetTranslation(), Name);

                // A stored count of zero is treated as damage so a restore message is always
                // logged.
                if (importPointsCnt == 0)
                    somePointsDamaged = true;

                // The point count of the opened storage. It is lowered to the last readable point
                // when reading stops early.
                long nSizeOfRestored = InfileStorage.PointsCnt;

                if (nSizeOfRestored > 0L)
                {
                    const long ProgressUpdateStepBytes = 2000000;
                    const int packetSize = 100000;
                    long totalRecoveredBytes = 0L;
                    long curPnt = 0L;
                    // One reused list holds each packet, so at most 100000 samples are held at a
                    // time.
                    List<DataSampleProb> samples = new List<DataSampleProb>(packetSize);
                    FileMapperCache.Inst.LockPageUnload();
                    fileCacheLocked = true;
                    FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.PointerInFile restoreIterator =
                        InfileStorage.GetPointIterator(0);
                    while (curPnt < nSizeOfRestored)
                    {
                        // The page lock is released around each AddSamples call, so on the next
                        // packet the iterator is refreshed in case the cache moved pages
                        // meanwhile.
                        if (!fileCacheLocked)
                        {
                            FileMapperCache.Inst.LockPageUnload();
                            fileCacheLocked = true;
                            restoreIterator.UpdatePointerAfterCacheOptimize();
                        }
                        // Packet size is capped by the remaining points, e.g. 250000 points give
                        // packets of 100000, 100000 and 50000.
                        long c = Math.Min(packetSize, nSizeOfRestored - curPnt);
                        samples.Clear();
                        DataSampleProb tmpVal = DataSampleProb.Discontinuity;
                        Exception savedEx = null;
                        try
                        {
                            // A failed read or a failed advance ends restoring at the current
                            // point; an exception is kept so the samples already read still get
                            // added.
                            for (long i = 0; i < c; i++)
                            {
                                if (!restoreIterator.GetCurPoint(ref tmpVal))
                                {
                                    // Lowering the limit stops the outer loop after this packet.
                                    nSizeOfRestored = curPnt; //some recovery error. 
                                    break;
                                }
                                samples.Add(tmpVal);
                                curPnt += 1;
                                if (!restoreIterator.MoveNext())
                                {
                                    nSizeOfRestored = curPnt;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            savedEx = ex;
                        }

                        // AddSamples takes the write lock and the page lock itself, so the page
                        // lock is released first.
                        FileMapperCache.Inst.UnlockPageUnload();
                        fileCacheLocked = false; //To add the points within lock section
                        AddSamplesResult addRes = AddSamples(samples);
                        // Fewer samples added than read, for any reason, marks the restore as
                        // damaged.
                        if (addRes.SamplesAdded != c) //Didn't passed into newly restored
                            somePointsDamaged = true; //Alert that some points were skipped
                        toRet.Append(addRes);
                        // Progress is reported once the restored byte total has grown by more than
                        // 2,000,000 bytes since the last report.
                        long totalRecoveredBytesNew = curPnt * DataSampleProb.SizeOfStatic();
                        if (totalRecoveredBytesNew - totalRecoveredBytes > ProgressUpdateStepBytes)
                        {
                            totalRecoveredBytes = totalRecoveredBytesNew;
                            if (restoreProgressUpdate != null)
                                restoreProgressUpdate(totalRecoveredBytesNew);
                        }
                        // The kept read exception is thrown only after its packet has been added
                        // and progress reported.
                        if (savedEx != null)
                            throw savedEx;
                    }
                }

                // Compared with the samples actually added, a shortfall is logged as
                // non-restorable points and a surplus as additional restored points.
                long nSignalPointsNotRestored = InfileStorage.PointsCnt - importPointsCnt;
                if ((somePointsDamaged) || (nSignalPointsNotRestored != toRet.SamplesAdded))
                {
                    if (logLine.Length > 0)
                        logLine += "\r\n";
                    logLine += string.Format(SignalLocalization.localiz_RstrInf_SignalRestored.GetTranslation(), Name);
                    if (nSignalPointsNotRestored != toRet.SamplesAdded)
                    {
                        if (nSignalPointsNotRestored > toRet.SamplesAdded)
                            logLine += "(" + string.Format(
                                Libraries.Signals.SignalLocalization.localiz_RstrInf_NotRestorablePointsInfo.GetTranslation(),
                                nSignalPointsNotRestored - toRet.SamplesAdded) + ")";
                        else
                            logLine += "(" + string.Format(
                                Libraries.Signals.SignalLocalization.localiz_RstrInf_AdditionalRestoredPointsInfo.GetTranslation(),
                                toRet.SamplesAdded - nSignalPointsNotRestored) + ")";
                    }
                }
            }
            finally
            {
                // The page lock may still be held if an exception left the packet loop, and the
                // source storage is always disposed.
                if (fileCacheLocked)
                    FileMapperCache.Inst.UnlockPageUnload();
                fileCacheLocked = false;
                if (InfileStorage != null)
                    InfileStorage.Dispose();
            }

            return toRet;
        }

        #endregion
    }
}
