/*
 * Stores a time-stamped signal whose samples arrive at sparse, irregular times, and answers graph,
 * table, search and min/max range queries over it. Samples sit in a low layer, which the code
 * reads as _indexers[0], with summarizing layers above it; the last layer locates points by time.
 * The static factories construct the object and then run an init routine that builds or reopens
 * the layers. AddSamples drops samples that are not newer than _LastAddedPoint, widens the cached
 * _dataRect, and hands the rest to the low layer. Reads take _locker and pin mapped pages with
 * LockPageUnload/UnlockPageUnload; file failures set _fileReadFault, and the fault event is raised
 * only after the lock is released.
 */
using System;
using System.IO;
using System.Collections.Generic;


namespace Libraries.Signals
{
    // Similar to SignalLayerProbValIndexer but modified to sotre probably values for sensor that generates small number of samples (for example wifi sensor).
    // In such sensors it's odd to store probably value in each low-level sample. For example: if sensor generates sample each 30 seconds it's not odd that it changes
    // only every 1-5 minutes. So it's unlikely that it will change more often. 
    public class SignalFreeTime : Signal<SignalLayerFreeTime>, IDataSourceWithProb, IDataSourceGraphWithProb, IDataSourceTable, ISignalFreeTime
    {
        /// <summary>
        /// Newest accepted sample. It is the chronological gate in AddSamples and the answer of
        /// TryGetLastSample. It starts as a discontinuity at negative infinity, so a sample with
        /// any finite time passes the first check.
        /// </summary>
        protected DataSample _LastAddedPoint;
        /// <summary>
        /// Cached cast of _indexers[0] to SignalLayerLow. The create factories set it directly;
        /// otherwise _GetMyLowIndexer fills it on first use.
        /// </summary>
        private SignalLayerLow _MyLowIndexer;

        protected SignalFreeTime(string name, string group, string fileNameMask) :
            base(name, group, fileNameMask)
        {            
            _LastAddedPoint = DataSample.CreateDiscontinuity(double.NegativeInfinity);
        }

        /// <summary>
        /// The first layer (previousIndexer null) becomes the low sample store. Each later layer is
        /// a SignalLayerProbValIndexer stacked on the previous one, which gives the low-to-top
        /// order the rest of the class relies on.
        /// </summary>
        protected override SignalLayerFreeTime CreateLayer(string fileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore, out bool somePointsWasAutoRestored)
        {
            SignalLayerFreeTime new_indexer;
            if (previousIndexer == null)
            {
                new_indexer = new SignalLayerLowInProbablSignal(fileNameMask, reason, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
            }
            else
            {
                new_indexer = new SignalLayerProbValIndexer(fileNameMask, previousIndexer, reason, false, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
            }
            return new_indexer;
        }

        protected override void RestoreIndexersRecursive()
        {
            // Only the low layer's storage is switched into inplace restore mode here.
            // VerifyThatAutoRestoreModeEnded later clears the flag on whatever layers still carry
            // it.
            _indexers[0].Storage.InplaceRestoreModeActivated = true;
            _indexers[0].RestoreIndexersRecursive(_indexers);  // _indexers[0] is lowest indexer, we must start from it
        }

        protected override void VerifyThatAutoRestoreModeEnded()
        {
            // Clears the restore flag on every layer where it is still set. Layers already cleared
            // are left alone.
            foreach (SignalLayerFreeTime indexer in _indexers)
                if (indexer.Storage.InplaceRestoreModeActivated)
                    indexer.Storage.InplaceRestoreModeActivated = false;
        }

        protected override void InitOpenSignal(bool allowTestResume, int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            // The base routine opens or restores the layers first, so the low layer must exist
            // before the last stored sample is read back.
            base.InitOpenSignal(allowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);
			SignalLayerLow lowIndexer = _GetMyLowIndexer();
            // Reloading the newest stored sample lets AddSamples keep rejecting older samples
            // across reopen. An empty signal resets the gate to negative infinity.
            if (PointsCnt > 0)
                _LastAddedPoint = lowIndexer.GetSample(lowIndexer.FullPointsCnt - 1, false);
            else
                _LastAddedPoint = DataSample.CreateDiscontinuity(double.NegativeInfinity);
        }
        
        /// <summary>
        /// If the constructor or InitOpenSignal throws, a partly built signal is disposed before
        /// the exception is rethrown, so the caller never receives it.
        /// </summary>
        public static SignalFreeTime OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            SignalFreeTime signal = null;
            try
            {
                signal = new SignalFreeTime(name, group, FileNameMask);
                signal.InitOpenSignal(AllowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);
                return signal;
            }
            catch
            {
                if (signal != null)
                    signal.Dispose();
                throw;
            }
        }

        public static SignalFreeTime CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            SignalFreeTime signal = new SignalFreeTime(name, group, FileNameMask);
            // InitNewSignal builds the layer list, so _MyLowIndexer can be taken from _indexers[0]
            // only after this call.
            signal.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
            signal._MyLowIndexer = signal._indexers[0] as SignalLayerLow;
            return signal;
        }

        public static SignalFreeTime CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax)
        {
            // Same as the file-based factory, but with an empty file mask and 0 points before
            // first store.
            SignalFreeTime signal = new SignalFreeTime(name, group, "");
            signal.InitNewSignal(sensorMin, sensorMax, 0);
            signal._MyLowIndexer = signal._indexers[0] as SignalLayerLow;
            return signal;
        }

        public static SignalFreeTime CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
        {
            // NaN is passed for both sensor bounds.
            return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }

        public static SignalFreeTime CreateNewSignalMemoryBased(string name, string group)
        {
            // NaN is passed for both sensor bounds.
            return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
        }

        public override SignalType Type
        {
            get
            {
                // The base kind is OR-ed with the Memory flag for memory-based signals, so callers
                // must test flags rather than compare for equality.
                SignalType signalType = SignalType.FreeTimeSingleValueWithProbRanges;
                if (IsMemoryBased)
                    signalType |= SignalType.Memory;

                return signalType;
            }
        }
        

		public bool TryGetLastSample(out DataSample sample)
		{
			// Reads only the cached _LastAddedPoint and takes no lock. With no layers it returns
			// false and a NaN sample.
			if (_indexers.Count == 0) // this class is not inited or was disposed
			{
				sample = new DataSample(double.NaN, float.NaN);
				return false;
			}
			sample = _LastAddedPoint;
            return true;
		}

        /// <summary>
        /// Recomputes _dataRect under the write lock and cross-checks the layers. Any exception,
        /// including the FileLoadException thrown for an inconsistency, sets the read-fault flag
        /// and makes the method return false. The fault event is raised after the lock is released.
        /// </summary>
        protected override bool UpdateBoundsInfo()
        {
            bool newFaultNotification = false;
            bool resVal = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                try
                {
                    FileMapperCache.Inst.LockPageUnload();

                    bool transactionEnded;
                    FuzzyPoint fp_last_first = new FuzzyPoint(double.NegativeInfinity);
                    FuzzyPoint fp_last_last = new FuzzyPoint(double.PositiveInfinity);
                    // The top layer summarizes the whole time span, from negative to positive
                    // infinity. When it reports transactionEnded, the rect is zeroed and the
                    // consistency checks are skipped.
                    DataRange range_for_all_area = (_indexers[_indexers.Count - 1] as SignalLayerFreeTime).CreateDataRange(ref fp_last_first, ref fp_last_last, _indexers, out transactionEnded);
                    
                    if (transactionEnded)
                        _dataRect = new RectD(0, 0, 0, 0);
                    else
                    {
                        _dataRect = new RectD(range_for_all_area.MinTime, range_for_all_area.MaxTime, range_for_all_area.MinSample.Value, range_for_all_area.MaxSample.Value);

                        // this is after stress - test with true cache clean:
                        SignalLayerLow lowIndexer = _GetMyLowIndexer();
                        // The first and last low-level samples must have finite times; otherwise
                        // the stored data is treated as unreadable.
                        double start_time = lowIndexer.GetSample(0, true).Time;
                        double end_time = lowIndexer.GetSample(lowIndexer.FullPointsCnt - 1, true).Time;
                        if (double.IsNaN(start_time) || double.IsInfinity(start_time) || double.IsNaN(end_time) || double.IsInfinity(end_time))
                        {
                            throw new System.IO.FileLoadException();
                        }

                        // Each upper layer's first range must start, and its last range must end,
                        // at exactly the low layer's first and last sample times. If start_time is
                        // 5.0, every layer's GetRangeX(0).MinTime must equal 5.0.
                        for (int i = 1; i < _indexers.Count; i++)
                        {
                            SignalLayerProbValIndexer indexer = _indexers[i] as SignalLayerProbValIndexer;
                            if (start_time != indexer.GetRangeX(0).MinTime || end_time != indexer.GetRangeX(indexer.ThisIndexerPointsCnt - 1).MaxTime)
                                throw new System.IO.FileLoadException();
                        }
                    }

                    return true;
                }
                catch
                {
                    // True only on the change from no fault to fault, so the event fires once
                    // until the flag is reset elsewhere.
                    newFaultNotification = !_fileReadFault;
                    _fileReadFault = true;
                    resVal = false;
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            // try..cache..fynally block in inlined lock: don't try to resync events executition out-of-lock in try..cache: it's designed to hold cache locked, not unlock it

            if (newFaultNotification)
                _RaiseFileReadFault();

            // fire out-of-lock events after lock - to exclude deadlocks

            return resVal;
        }

		/// <summary>
		/// Resetting _LastAddedPoint lets samples of any time be added after clearing. The base
		/// clear runs without notifying, and the data-changed event is raised here once the write
		/// lock is released.
		/// </summary>
		public override bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
		{
			bool clearResult = true;
			using (new SetLockRW(_locker, SetLockRW.Access.Write))
			{
                _LastAddedPoint = DataSample.CreateDiscontinuity(double.NegativeInfinity);

                clearResult = base.Clear(sensorMin, sensorMax, false);
            }
            
            if (notifyDataChanged)
                _RaiseDataChanged();

			return clearResult;
		}

        /// <summary>
        /// Fills data with per-pixel probability samples for the axis. On early exits (disposed,
        /// invalid axis, no layers) the method returns true, but transactionEnded is still false,
        /// so the finally block resizes data to length 0. An abort also leaves data empty and
        /// returns false.
        /// </summary>
        public bool GetGraphData(IAxis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
        {
            bool transactionEnded = false;
            bool newFaultNotification = false;

            try
            {
                int screenResolution = xAxis.Length;
                // The capacity is only a starting size; _InternalGetGraphData can add a range,
                // boundary points or a discontinuity marker per pixel, and the list grows as
                // needed.
                List<GraphSampleProb> data_samples = new List<GraphSampleProb>(screenResolution * 2);

                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (_disposed)
                        return true;

                    // validate input data
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || screenResolution == 0)
                        return true;

                    if (_indexers.Count <= 0)
                        return true;

                    // Pages stay pinned for the whole walk because _InternalGetGraphData reads the
                    // low layer many times.
                    FileMapperCache.Inst.LockPageUnload();

                    try
                    {
                        _InternalGetGraphData(xAxis, asyncAbort, ref data_samples);
                        transactionEnded = true;
                    }
                    catch
                    {
                        newFaultNotification = !_fileReadFault;
                        _fileReadFault = true;
                        transactionEnded = false;
                    }

                    FileMapperCache.Inst.UnlockPageUnload();


                    // An abort raised during or after the walk turns a finished read into a failed
                    // one, so partial results are never copied out.
                    transactionEnded &= !asyncAbort.Aborted;
                    if (transactionEnded)
                    {
                        Array.Resize(ref data, data_samples.Count);
                        data_samples.CopyTo(data, 0);

                        // The transform is applied to the copied array, not to the list.
                        Transform.ListTransform(data);
                    }
                    return transactionEnded;
                }
            }
            finally
            {
                if (!transactionEnded)
                    Array.Resize(ref data, 0);

                // don't try to resync events executition out-of-lock in try..cache: it's designed to hold stream locked, not unlock it
                if (newFaultNotification)
                    _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks
            }
        }

        /// <summary>
        /// Runs the same per-pixel walk as the probability variant, then keeps only the screen x,
        /// min point and max point of each entry, dropping the average and the range flag.
        /// </summary>
        public override bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            bool transactionEnded = false;
            bool newFaultNotification = false;

            try
            {
                int screenResolution = xAxis.Length;
                List<GraphSample> data_samples = new List<GraphSample>(screenResolution * 2);

                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (_disposed)
                        return true;

                    // validate input data
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || screenResolution == 0)
                        return true;

                    if (_indexers.Count <= 0)
                        return true;

                    FileMapperCache.Inst.LockPageUnload();

                    try
                    {
                        List<GraphSampleProb> prob_data_samples = new List<GraphSampleProb>(xAxis.Length + 2);
                        _InternalGetGraphData(xAxis, asyncAbort, ref prob_data_samples);

                        // An empty walk or an abort yields an empty list, but transactionEnded is
                        // still set true here; the abort check below then decides the result.
                        if (prob_data_samples == null || prob_data_samples.Count == 0 || asyncAbort.Aborted)
                            data_samples.Clear();
                        else
                        {
                            // Capacity is raised once so the conversion loop adds entries without
                            // repeated growth.
                            if (data_samples.Capacity < prob_data_samples.Count)
                                data_samples.Capacity = prob_data_samples.Count;

                            data_samples.Clear();
                            foreach (var it in prob_data_samples)
                                data_samples.Add(new GraphSample(it.ScreenPosX, it.MinPoint, it.MaxPoint));
                        }

                        transactionEnded = true;
                    }
                    catch
                    {
                        newFaultNotification = !_fileReadFault;
                        _fileReadFault = true;
                        transactionEnded = false;
                    }

                    FileMapperCache.Inst.UnlockPageUnload();


                    transactionEnded &= !asyncAbort.Aborted;
                    if (transactionEnded)
                    {
                        Array.Resize(ref data, data_samples.Count);
                        data_samples.CopyTo(data, 0);

                        Transform.ListTransform(data);
                    }
                    return transactionEnded;
                }
            }
            finally
            {
                if (!transactionEnded)
                    Array.Resize(ref data, 0);

                // don't try to resync events executition out-of-lock in try..cache: it's designed to hold stream locked, not unlock it
                if (newFaultNotification)
                    _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks
            }
        }

        /// <summary>
        /// Walks the screen one pixel at a time. For each pixel it builds a fuzzy time window from
        /// that pixel's left edge to the next one and asks the top layer for the min, max and
        /// average of the points in it, starting at points_index. Between ranges it inserts
        /// discontinuity markers or the real border samples so lines connect at true positions.
        /// Storage times equal screen times minus XAxisAdditionalOffset; the offset is added back
        /// on every emitted point.
        /// </summary>
        internal void _InternalGetGraphData(IAxis xAxis, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples)
        {
            double additionalTimeOffset = XAxisAdditionalOffset;

            SignalLayerLow MyLowIndexer = _GetMyLowIndexer();
            SignalLayerFreeTime MyFreeTimeIndexer = _indexers[_indexers.Count - 1] as SignalLayerFreeTime;

            double sceen_start_time = xAxis.MinValue - additionalTimeOffset;

            // The index found for the left screen edge starts the walk. The sample just before it,
            // if any, is the one lying to the left of the screen.
            long points_index = MyFreeTimeIndexer.FindPointIndexByTime(sceen_start_time);

            if (asyncAbort.Aborted)
            {
                return;
            }

            DataSample last_sample;
            // At index 0 no earlier sample exists, so a discontinuity stands in and nothing is
            // drawn to the left.
            if (points_index > 0)
            {
                last_sample = MyLowIndexer.GetSample(points_index - 1, true);
            }
            else
            {
                last_sample = DataSample.Discontinuity;
            }

            // need_new_screen_pos means the next real range must be preceded by a discontinuity
            // marker. empty_prev_sample is true when the output already ends with a real sample,
            // so no connecting border points are needed.
            bool need_new_screen_pos = last_sample.IsDiscontinuity;
            bool empty_prev_sample = !need_new_screen_pos;
            
            if (empty_prev_sample) // add boundary value that is on left or exacly matches left screen-border
            {
                // Floor then clamp at -32768 keeps a sample far to the left from producing a huge
                // negative int. A time a million pixels left of the screen is emitted at -32768.
                int screen_pos = (int)Math.Max(-32768, Math.Floor(xAxis.ValueToScreen(last_sample.Time + additionalTimeOffset)));
                data_samples.Add(new GraphSampleProb(screen_pos, new PointD(last_sample.Time + additionalTimeOffset, last_sample.Value), new PointD(last_sample.Time + additionalTimeOffset, last_sample.Value), last_sample.Value, false));
            }

            // Each window edge is fuzzy by a third of a pixel each way. With 10 time units per
            // pixel on a linear axis, pixel 0's edge spans roughly from -3.3 to +3.3 units around
            // ScreenToValue(0).
            FuzzyPoint prev_scr_x = new FuzzyPoint(xAxis.ScreenToValue(0) - additionalTimeOffset);
            prev_scr_x.FuzzyMin = xAxis.ScreenToValue(0 - 1.0 / 3) - additionalTimeOffset;
            prev_scr_x.FuzzyMax = xAxis.ScreenToValue(0 + 1.0 / 3) - additionalTimeOffset;
            // first_points_cnt is the number of points merged into the last emitted range. It
            // becomes 0 after a discontinuity, so no left border is drawn right after a gap.
            long first_points_cnt = 1;
            for (int screenX = 0; screenX < xAxis.Length; screenX++)
            {
                long next_points_index = points_index;
                // The walk ends early once every low-level point has been consumed, even if pixels
                // remain.
                if (next_points_index >= MyLowIndexer.FullPointsCnt)
                    break;

                double next_scr_time = xAxis.ScreenToValue(screenX + 1) - additionalTimeOffset;

                FuzzyPoint next_scr_x = new FuzzyPoint(next_scr_time);
                next_scr_x.FuzzyMin = xAxis.ScreenToValue(screenX + 1 - 1.0 / 3) - additionalTimeOffset;
                next_scr_x.FuzzyMax = xAxis.ScreenToValue(screenX + 1 + 1.0 / 3) - additionalTimeOffset;

                
                bool aborted;
                // Returns the range for the window starting at next_points_index and sets
                // points_index past the points it covered. The difference is the count merged into
                // this pixel: from 100 to 104 means 4 points.
                DataRangeProb range_prob = MyFreeTimeIndexer.CreateDataRangeProb(ref prev_scr_x, ref next_scr_x, _indexers, next_points_index, out points_index, out aborted);
                if (asyncAbort.Aborted)
                {
                    return;
                }

                // An aborted range emits nothing. It only marks that the output no longer ends
                // with a sample, so the next range gets border points or the final right border is
                // added.
                if (aborted)
                {
                    empty_prev_sample = false;
                }
                else if (range_prob.IsDiscontinuity)
                {
                    first_points_cnt = 0;
                    empty_prev_sample = false;
                    need_new_screen_pos = true;
                }
                else
                {
                    // Connectors are needed only when the output does not already end with a
                    // sample and earlier data exists.
                    if (!empty_prev_sample && next_points_index > 0)
                    {
                        if (need_new_screen_pos)
                        {
                            // The marker sits midway between the last emitted x and this pixel. A
                            // previous entry at 10 and the current pixel 20 put it at 15.
                            int screen_pos = screenX;
                            if (data_samples.Count > 0)
                                screen_pos = (screen_pos + data_samples[data_samples.Count - 1].ScreenPosX) / 2;

                            data_samples.Add(GraphSampleProb.Discontinuity(screen_pos));
                        }
                        else
                        {
                            // need to draw any range between last point and current point from indexer (border points of driver's samples)
                            DataSample boundary;

                            // first boundary from left
                            if (data_samples.Count > 0 && first_points_cnt > 1)
                            {
                                boundary = MyLowIndexer.GetSample(next_points_index - 1, true);
                                // Saturated conversion avoids overflow; a border that falls left
                                // of the screen (negative x) is skipped.
                                int screen_pos = (int)xAxis.ValueToScreenSaturated(boundary.Time + additionalTimeOffset);
                                if (screen_pos >= 0)
                                {
                                    data_samples.Add(new GraphSampleProb(screen_pos, new PointD(boundary.Time + additionalTimeOffset, boundary.Value), new PointD(boundary.Time + additionalTimeOffset, boundary.Value), boundary.Value, false));
                                }
                            }

                            // second boundary from right
                            if (points_index > next_points_index + 1)
                            {
                                boundary = MyLowIndexer.GetSample(next_points_index, true);
                                data_samples.Add(new GraphSampleProb(screenX, new PointD(boundary.Time + additionalTimeOffset, boundary.Value), new PointD(boundary.Time + additionalTimeOffset, boundary.Value), boundary.Value, false));
                            }
                        }
                    }

                    // The last flag marks a true range of several points. With next_points_index
                    // 100 and points_index 104 it is true; with 100 and 101 it is false.
                    data_samples.Add(new GraphSampleProb(screenX, new PointD(range_prob.MinSample.Time + additionalTimeOffset, range_prob.MinSample.Value), new PointD(range_prob.MaxSample.Time + additionalTimeOffset, range_prob.MaxSample.Value), range_prob.Average, (points_index - next_points_index > 1)));

                    empty_prev_sample = true;
                    need_new_screen_pos = false;
                    // Remembers how many points this pixel merged, e.g. 4, for the left-border
                    // rule on the next pixel.
                    first_points_cnt = points_index - next_points_index;
                }

                // The window slides right: this pixel's right edge becomes the next pixel's left
                // edge.
                prev_scr_x = next_scr_x;
                sceen_start_time = next_scr_time;
            }

            // After the walk, if the last entry is a merged range and no gap is pending, the last
            // consumed sample is drawn at its own x so the line ends at the real final value.
            // Positions at or left of 0 are skipped.
            if (points_index > 0 && data_samples.Count > 0 && !need_new_screen_pos &&
                // draw last sample if it wasn't merged with this last sample and is NOT at screen right
                data_samples[data_samples.Count - 1].IsRange)
            {
                last_sample = MyLowIndexer.GetSample(points_index - 1, true);
                int screen_pos = (int)xAxis.ValueToScreenSaturated(last_sample.Time + additionalTimeOffset);
                if (screen_pos > 0) // add boundary value that is on left or exacly matches left screen-border
                {
                    data_samples.Add(new GraphSampleProb(screen_pos, new PointD(last_sample.Time + additionalTimeOffset, last_sample.Value), new PointD(last_sample.Time + additionalTimeOffset, last_sample.Value), last_sample.Value, false));
                }
            }

            // Reached when the last range request reported aborted and no discontinuity is
            // pending. The next unconsumed sample is then added as a right border, with x capped
            // at Int32.MaxValue so the cast stays in range.
            if (!empty_prev_sample && !need_new_screen_pos) // add boundary value that is on right or exacly matches right screen-border
            {
                if (points_index < MyLowIndexer.FullPointsCnt)
                {
                    DataSample sample = MyLowIndexer.GetSample(points_index, true);
                    int screen_pos = (int)Math.Min(2147483647.0 /*Int32.Max*/, xAxis.ValueToScreen(sample.Time + additionalTimeOffset));
                    data_samples.Add(new GraphSampleProb(screen_pos, new PointD(sample.Time + additionalTimeOffset, sample.Value), new PointD(sample.Time + additionalTimeOffset, sample.Value), sample.Value, false));
                }
            }
        }

        /// <summary>
        /// An index below 0 or past PointsCnt yields an empty array and true. Count is clipped to
        /// the end: with PointsCnt 50, index 45 and count 10, only 5 samples are read. On success
        /// the transform and the time offset are applied to the copied samples.
        /// </summary>
        public override bool GetTableData(long index, int count, ref DataSample[] data)
        {
            bool res = true;
            bool newFaultNotification = false;

            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                // check input args:
                if (index < 0 || index > PointsCnt)
                {
                    Array.Resize(ref data, 0);
                    return true;
                }

                if (index + count > PointsCnt)
                    count = (int)(PointsCnt - index);

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    res &= (_indexers[0] as SignalLayerLow).GetTableData(index, count, ref data);
                }
                catch
                {
                    res = false;
                    newFaultNotification = !_fileReadFault;
                    _fileReadFault = true;
                }
                FileMapperCache.Inst.UnlockPageUnload();

                if (res)
                {
                    if (!Transform.IsEmpty())
                        Transform.ListTransform(data);

                    // Stored times lack the display offset, so each returned sample is shifted by
                    // XAxisAdditionalOffset.
                    if (XAxisAdditionalOffset != 0.0)
                    {
                        for (int i = 0; i < data.Length; i++)
                            data[i].ShiftTime(XAxisAdditionalOffset);
                    }
                }
            }

            // don't try to resync events executition out-of-lock in try..cache: it's designed to hold cache locked, not unlock it
            if (newFaultNotification)
                _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks

            return res;
        }

        /// <summary>
        /// Takes no lock of its own; assumeOptimizedLockCall is passed through to the low layer.
        /// The display offset is added to the stored time.
        /// </summary>
        public override double GetPointTime(long nIndex, bool assumeOptimizedLockCall)
        {
            return _GetMyLowIndexer().GetSample(nIndex, assumeOptimizedLockCall).Time + XAxisAdditionalOffset;
        }

        /// <summary>
        /// Turns a display x into a point index. x is first moved to storage time; anything at or
        /// before the data's left bound gives 0, anything past the right bound gives PointsCnt, and
        /// only times in between are searched in the top layer. A read fault returns 0.
        /// </summary>
        public override long FindPointByX(double x)
        {
            bool newFaultNotification = false;
            long points_index = 0;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                x -= XAxisAdditionalOffset;
                if (x <= _dataRect.Left)
                    return 0;
                if (x > _dataRect.Right)
                    return PointsCnt;

                FileMapperCache.Inst.LockPageUnload();

                try
                {
                    SignalLayerFreeTime MyFreeTimeIndexer = _indexers[_indexers.Count - 1] as SignalLayerFreeTime;
                    points_index = MyFreeTimeIndexer.FindPointIndexByTime(x);
                }
                catch
                {
                    newFaultNotification = !_fileReadFault;
                    _fileReadFault = true;

                    points_index = 0;
                }

                FileMapperCache.Inst.UnlockPageUnload();
            }

            // don't try to resync events executition out-of-lock in try..cache: it's designed to hold stream locked, not unlock it
            if (newFaultNotification)
                _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks

            return points_index;
        }

        /// <summary>
        /// The lock on this object guards only the lazy first assignment. Later calls return the
        /// cached reference.
        /// </summary>
        private SignalLayerLow _GetMyLowIndexer()
        {
            lock (this)
            {
                if (_MyLowIndexer == null)
                    _MyLowIndexer = _indexers[0] as SignalLayerLow;
            }
            return _MyLowIndexer;
        }

        /// <summary>
        /// Turns a point span into a time span and returns its min and max samples. The start is
        /// the time of fromPoint; the end is the time of fromPoint + count, or positive infinity
        /// when that index reaches PointsCnt. For fromPoint 10 and count 5, the times of samples 10
        /// and 15 bound the query. The outputs are shifted by the display offset when filled.
        /// </summary>
        public bool CreateDataRange(long fromPoint, long count, out DataSample minPoint, out DataSample maxPoint)
        {
            bool resVal = false;
            minPoint = new DataSample();
            maxPoint = new DataSample();
            bool newFaultNotification = false;

            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                // With no layers the outputs stay default samples and false is returned.
                if (_indexers.Count <= 0)
                    return false;

                long endPoint = fromPoint + count;
                double fromTime = _GetMyLowIndexer().GetSample(fromPoint, true).Time;
                double toTime = Double.PositiveInfinity;
                if (endPoint < PointsCnt)
                    toTime = _GetMyLowIndexer().GetSample(endPoint, true).Time;

                FuzzyPoint fromTimeFuzzy = new FuzzyPoint(fromTime);
                FuzzyPoint toTimeFuzzy = new FuzzyPoint(toTime);

                AbortFlag asyncAbort_forNotSet = new AbortFlag();


                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    bool transactionEnded = true;
                    DataRange range = (_indexers[_indexers.Count - 1] as SignalLayerFreeTime).CreateDataRange(ref fromTimeFuzzy, ref toTimeFuzzy, _indexers, fromPoint, out endPoint, out transactionEnded);
                    resVal = !transactionEnded;
                    if (resVal)
                    {
                        minPoint = range.MinSample;
                        maxPoint = range.MaxSample;

                        minPoint.ShiftTime(XAxisAdditionalOffset);
                        maxPoint.ShiftTime(XAxisAdditionalOffset);
                    }
                }
                catch
                {
                    newFaultNotification = !_fileReadFault;
                    _fileReadFault = true;

                    resVal = false;
                }

                FileMapperCache.Inst.UnlockPageUnload();
            }

            // don't try to resync events executition out-of-lock in try..cache: it's designed to hold stream locked, not unlock it
            if (newFaultNotification)
                _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks

            return resVal;
        }

        public AddSamplesResult AddSamples(DataSample sample)
        {
            // Wraps one sample in a list so both overloads share the chronological filtering and
            // duplicate accounting.
            List<DataSample> MultipleSample = new List<DataSample>(1);
            MultipleSample.Add(sample);
            return this.AddSamples(MultipleSample);
        }

        /// <summary>
        /// Adds a batch under the write lock. Samples not newer than the last accepted one are
        /// removed and counted as non-chronological. The rest go to the low layer, and _dataRect
        /// grows to cover them. Removed samples are then compared with stored data, and exact
        /// matches are moved from the non-chronological count to the duplicate count. Events fire
        /// after the lock is released.
        /// </summary>
        public AddSamplesResult AddSamples(List<DataSample> samples)
        {
            var result = new AddSamplesResult();
			// An empty batch returns an all-zero result without taking the lock.
			if (samples.Count == 0)
				return result;

            bool newFaultNotification = false;
            bool newWriteFaultNotification = false;
            bool newWriteFaultRestoredNotification = false;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                if (_disposed)
                {
                    // After disposal the whole batch is counted as SkippedOthers and nothing is
                    // stored.
                    result.SkippedOthers = (uint)samples.Count;
                    return result;
                }

                List<DataSample> SkippedSamples;
                // Fast path when both ends of the batch are not newer than the last accepted
                // sample. The whole batch is counted as non-chronological but kept for the
                // duplicate check below.
                if (samples[samples.Count - 1].Time <= _LastAddedPoint.Time && samples[0].Time <= _LastAddedPoint.Time)
                {
                    result.SkippedNonChronological = (uint)samples.Count;
                    SkippedSamples = samples;
                    samples = null;
                }
                else
                {
                    // For an empty store the vertical bounds become NaN, so the first real value
                    // sets both top and bottom.
                    if (_indexers[0].FullPointsCnt == 0)
                    {
                        _dataRect.Top = _dataRect.Bottom = double.NaN;
                    }

                    SkippedSamples = new List<DataSample>(samples.Count);
                    for (int i = 0; i < samples.Count; i++)
                    {
                        // Removes each run of out-of-order samples in place. With last time 100
                        // and batch times 101, 99, 100, 102: at i = 1 the scan stops at 102, so 99
                        // and 100 are removed, leaving 101 and 102, and 2 is added to
                        // SkippedNonChronological.
                        if (samples[i].Time <= _LastAddedPoint.Time)
                        {
                            int j = i + 1;
                            for (; j < samples.Count; j++)
                            {
                                if (_LastAddedPoint.Time < samples[j].Time)
                                    break;
                            }
                            SkippedSamples.AddRange(samples.GetRange(i, j - i));
                            samples.RemoveRange(i, j - i);
                            result.SkippedNonChronological += (uint)(j - i);
                            // If the removed run reached the end of the list, no sample is left at
                            // index i to accept.
                            if (samples.Count == i)
                                break;
                        }

                        // Each accepted sample becomes the new gate, so order is enforced inside
                        // the batch as well as against earlier batches.
                        _LastAddedPoint = samples[i];

						// Note: check inside this setlock region
                        if (!_LastAddedPoint.IsDiscontinuity)
                        {
                            if (Double.IsNaN(_dataRect.Top) || _dataRect.Top < _LastAddedPoint.Value)
                                _dataRect.Top = _LastAddedPoint.Value;
                            if (Double.IsNaN(_dataRect.Bottom) || _LastAddedPoint.Value < _dataRect.Bottom)
                                _dataRect.Bottom = _LastAddedPoint.Value;
                        }
                    }
                    // For an empty store the horizontal bounds start at the first accepted
                    // sample's time.
                    if (samples.Count > 0 && _indexers[0].FullPointsCnt == 0)
                        _dataRect.Right = _dataRect.Left = samples[0].Time;

                    try
                    {
                        uint origCnt = (uint)samples.Count;

                        // A false return marks a write fault. The event flags are set only on a
                        // change of state, so repeated failures raise one write-fault event, and
                        // the first success after them raises one restored event.
                        if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSample(samples), _indexers))
                        {
                            if (!_fileWriteFault)
                            {
                                _fileWriteFault = true;
                                newWriteFaultNotification = true;
                            }
                        }
                        else
                        {
                            if (_fileWriteFault)
                            {
                                _fileWriteFault = false;
                                newWriteFaultRestoredNotification = true;
                            }
                        }

                        _dataRect.Right = _LastAddedPoint.Time;

                        // Counts are read after the low layer's add, so any entries removed from
                        // samples during that call show up as SkippedDiscontinuity.
                        result.SamplesAdded = (uint)samples.Count;
                        result.SkippedDiscontinuity = origCnt - result.SamplesAdded;
                    }
                    catch
                    {
                        // An exception here is treated as a read fault; the samples already
                        // counted as accepted stay in _LastAddedPoint and _dataRect.
                        newFaultNotification |= !_fileReadFault;
                        _fileReadFault = true;
                    }
                }

                DataSample[] data = null;
                uint dupCnt = 0;
                // checkGroup is how many stored samples are read per lookup. It starts at the
                // number skipped and halves on each mismatch, never below 10: for 100 skipped it
                // goes 100, 50, 25, 12, 10.
                int checkGroup = SkippedSamples.Count;

                for (int skipIndex = 0; skipIndex < SkippedSamples.Count; skipIndex++)
                {
                    FileMapperCache.Inst.LockPageUnload();
                    bool noFileReadFault;
                    try
                    {
                        // Finds where the skipped sample's time sits in the stored data and reads
                        // a group of stored samples from there to compare against.
                        long pointIndex = _indexers[_indexers.Count - 1].FindPointIndexByTime(SkippedSamples[skipIndex].Time);
                        noFileReadFault = (_indexers[0] as SignalLayerLow).GetTableData(pointIndex, Math.Min(checkGroup, SkippedSamples.Count - skipIndex), ref data);
                    }
                    catch
                    {
                        newFaultNotification |= !_fileReadFault;
                        _fileReadFault = true;
                        FileMapperCache.Inst.UnlockPageUnload();
                        break;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();

                    // A failed read stops the duplicate check; the remaining skipped samples stay
                    // counted as non-chronological.
                    if (!noFileReadFault)
                        break;

                    if (data == null || data.Length == 0 || data[0] != SkippedSamples[skipIndex])
                        checkGroup = Math.Max(checkGroup / 2, 10);
                    else
                    {
                        // A match of the first sample is followed along the read group, so a run
                        // of consecutive duplicates costs one lookup.
                        dupCnt++;
                        for (int dataIndex = 1; dataIndex < data.Length; dataIndex++)
                        {
                            if (data[dataIndex] != SkippedSamples[skipIndex + 1])
                                break;
                            skipIndex++;
                            dupCnt++;
                        }
                    }
                }

                if (dupCnt > 0)
                {
                    // Duplicates were counted as non-chronological above, so they are moved, not
                    // added twice.
                    result.SkippedNonChronological -= dupCnt;
                    result.SkippedDuplicates += dupCnt;
                }
            }
            // Data-changed fires only when something was stored, and only outside the lock.
            if (result.SamplesAdded > 0)
                _RaiseDataChanged();

            // don't try to resync events executition out-of-lock in try..cache: it's designed to hold lock opened, not close it
            if (newFaultNotification)
                _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks

            if (newWriteFaultNotification)
                _RaiseFileWriteFault();
            else if (newWriteFaultRestoredNotification)
                _RaiseFileWriteRestored();

			return result;
        }

        /// <summary>
        /// Returning false from the callback stops verification early without error.
        /// </summary>
        public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);

        /// <summary>
        /// Re-reads every low-level sample in order and checks that each upper layer's stored
        /// ranges equal ranges rebuilt from the data below. Any bad time or mismatch throws a
        /// localized exception naming the point index, after the read-fault flag is set. Every
        /// million points, pinned pages are released and retaken and progress is reported.
        /// </summary>
        public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
        {
            SignalLayerLow lowIndexer = _GetMyLowIndexer();

            // Slot 0 stays null; levelIndexers[i + 1] is layer i + 1, so the loop below pairs it
            // with combinedRanges[i].
            SignalLayerIndexer[] levelIndexers = new SignalLayerIndexer[_indexers.Count];
            for (int i = 1; i < _indexers.Count; i++)
                levelIndexers[i] = _indexers[i] as SignalLayerIndexer;

            DataRange[] combinedRanges = new DataRange[_indexers.Count];
            for (int i = 0; i < _indexers.Count; i++)
                combinedRanges[i] = DataRange.CreateNaN();

            long curPoint = 0;
            // Times must rise strictly, so starting at -1 requires the first sample's time to be
            // greater than -1.
            double lastTime = -1;

            combinedRanges[0] = DataRange.CreateNaN();

            bool faultNotified = false;
            try
            {
                long nextLock = Math.Min(1000 * 1000, lowIndexer.FullPointsCnt);
                FileMapperCache.Inst.LockPageUnload();
                while (curPoint < lowIndexer.FullPointsCnt)
                {
                    // Unlocking and relocking every million points lets the cache unload pages
                    // during a long scan. The progress callback runs at the same moments.
                    if (curPoint >= nextLock)
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                        FileMapperCache.Inst.LockPageUnload();

                        nextLock = Math.Min(nextLock + 1000 * 1000, lowIndexer.FullPointsCnt);

                        if (progressFunc != null)
                            if (!progressFunc(curPoint))
                                return;
                    }

                    // Accumulates one low-level block of GetIndexCompression samples, or fewer at
                    // the end of the data, into combinedRanges[0].
                    for (int i = 0; i < lowIndexer.GetIndexCompression(); i++)
                    {
                        DataSample curSample = lowIndexer.GetSample(curPoint, true);
                        if (double.IsNaN(curSample.Time) || double.IsInfinity(curSample.Time) || curSample.Time <= lastTime)
                        {
                            throw new Exception(string.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), curPoint));
                        }
                        lastTime = curSample.Time;

                        combinedRanges[0].Union(ref curSample);
                        curPoint++;

                        if (curPoint >= lowIndexer.FullPointsCnt)
                            break;
                    }

                    // Index of the level-1 entry that covers the block just read. With compression
                    // 8 and curPoint 16, it is (16 - 1) / 8 = 1.
                    long curSample2 = (curPoint - 1) / lowIndexer.GetIndexCompression();
                    int i2 = 0;
                    for (; i2 + 1 < levelIndexers.Length; i2++)
                    {

                        DataRange sample_i = levelIndexers[i2 + 1].GetRangeX(curSample2);
                        if (sample_i.MaxTime != combinedRanges[i2].MaxTime ||
                            sample_i.MinTime != combinedRanges[i2].MinTime ||
                            sample_i.MaxSample != combinedRanges[i2].MaxSample ||
                            sample_i.MinSample != combinedRanges[i2].MinSample)
                        {
                            throw new Exception(string.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), curPoint));
                        }

                        combinedRanges[i2 + 1].Union(ref sample_i);

                        // Climbs to the next level only when this level's block is complete or the
                        // data ended. With compression 4 and curSample2 = 3, (3 + 1) % 4 == 0, so
                        // it climbs and curSample2 becomes 3 / 4 = 0.
                        if (curPoint < lowIndexer.FullPointsCnt && (curSample2 + 1) % levelIndexers[i2 + 1].GetIndexCompression() != 0)
                            break;
                        curSample2 /= levelIndexers[i2 + 1].GetIndexCompression();
                    }

                    // Ranges at the levels just checked are reset so the next block starts fresh;
                    // the level above keeps accumulating.
                    for (; i2 >= 0; i2--)
                        combinedRanges[i2] = DataRange.CreateNaN();
                }
            }
            catch
            {
                faultNotified = !_fileReadFault;
                _fileReadFault = true;
                throw;
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();

                // don't try to resync events executition out-of-lock in try..cache: it's designed to hold cache locked, not unlock it
                if (faultNotified)
                    _RaiseFileReadFault();    // fire out-of-lock events after lock - to exclude deadlocks
            }
        }


        /// <summary>
        /// Imports only into an empty signal. On any failure all layers are disposed, the list is
        /// cleared and the files in use are deleted, with delete errors ignored, before the
        /// exception is rethrown. A successful import that added nothing throws unless
        /// allowEmptyFile is set.
        /// </summary>
        public override AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
        {
            if (PointsCnt > 0)
            {
                logLine = SignalLocalization.localiz_RstrErr_InvalidDestSignal.GetTranslation();
                throw new Exception(logLine);
            }

            AddSamplesResult result;

            try
            {
                result = AppendFromFile(sourcePathAndFileMask, restoreProgressUpdate, out logLine);
            }
            catch
            {
                // restore/copy fail - no files should be left in this mode
                List<string> usedFiles = UsedFiles;
                // protect _indexers bufer
                using (new SetLockRW(_locker, SetLockRW.Access.Write))
                {
                    foreach (SignalLayerFreeTime indexer in _indexers)
                        indexer.Dispose();
                    _indexers.Clear();
                }

                // and delete used files

                foreach (string file in usedFiles)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch { }
                }
                throw;
            }

            if (result.SamplesAdded == 0 && !allowEmptyFile)
                throw new Exception(SignalLocalization.localiz_RstrErr_EmptySignalFile.GetTranslation());

            return result;
        }


        /// <summary>
        /// Copies samples from a stored file into this signal through AddSamples, so the same
        /// ordering and duplicate rules apply. The stored configuration is applied first. Samples
        /// are read in batches of up to 100,000 while pages are pinned, and pages are released
        /// before each AddSamples call. logLine collects a damaged-header warning and a
        /// restored-count summary.
        /// </summary>
        public override AddSamplesResult AppendFromFile(string sourcePathAndFileMask, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
        {
            logLine = "";
            bool faultDetected = false;
            FileMapperStorage_DataSample lowIndexFileMapper = null;
            bool openCache = false;

            var result = new AddSamplesResult();

            try
            {
                sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");
                // also replace next stage lower stages mask on it.

                long samplesCntAllowedToCopy;
                byte[] configData;

                lowIndexFileMapper = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.OpenStorageForRestore(sourcePathAndFileMask, out samplesCntAllowedToCopy, out configData);

                // action -copy configuration.
                int configDataPos = 0;
                // The stored configuration must parse and consume every byte exactly. Otherwise a
                // damaged-header line is logged, but the copy continues.
                if (!ApplyStoredConfig(configData, ref configDataPos) || configDataPos != configData.Length)
                {
                    logLine = String.Format(SignalLocalization.localiz_RstrErr_HeaderDamaged.GetTranslation(), this.Name);
                }

                // A zero count here forces the restored summary to be logged even if every sample
                // copies.
                if (samplesCntAllowedToCopy == 0)
                    faultDetected = true;

                long lowIndexCnt = lowIndexFileMapper.PointsCnt;
                if (lowIndexCnt > 0)
                {
                    long updateProgressFilePosOn = 0;
                    long curLowIndex = 0;
                    List<DataSample> samples = new List<DataSample>(100000);

                    FileMapperCache.Inst.LockPageUnload();
                    openCache = true;
                    // The iterator starts at the first stored sample and advances one sample per
                    // step in the loop below.
                    FileMapperStorage<DataSample, FileMapperStorage_DataSample>.PointerInFile lowIndex = lowIndexFileMapper.GetPointIterator(0);
                    while (curLowIndex < lowIndexCnt)
                    {
                        if (!openCache)
                        {
                            FileMapperCache.Inst.LockPageUnload();
                            openCache = true;

                            // Each time the page-unload lock is retaken after an AddSamples call,
                            // the iterator's pointer is refreshed before reading resumes.
                            lowIndex.UpdatePointerAfterCacheOptimize();
                        }

                        long step = Math.Min(100 * 1000, lowIndexCnt - curLowIndex);
                        samples.Clear();
                        DataSample curSample = new DataSample();
                        Exception catchedException = null;

                        try
                        {
                            for (long i = 0; i < step; i++)
                            {
                                // When the iterator can no longer read or advance, lowIndexCnt
                                // shrinks to the count read so far, which ends the outer loop
                                // after this batch.
                                if (!lowIndex.GetCurPoint(ref curSample))
                                {
                                    lowIndexCnt = curLowIndex;
                                    break;
                                }
                                samples.Add(curSample);

                                curLowIndex++;
                                if (!lowIndex.MoveNext())
                                {
                                    lowIndexCnt = curLowIndex;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A read exception is held so the samples already read are still added
                            // and the cache is unlocked before it is rethrown.
                            catchedException = ex;
                        }

                        FileMapperCache.Inst.UnlockPageUnload();
                        openCache = false;

                        AddSamplesResult addRes = this.AddSamples(samples);
                        // A batch that stored fewer samples than requested marks a fault. A step
                        // of 100,000 with 3 samples skipped sets the flag.
                        if (addRes.SamplesAdded != step)
                            faultDetected = true;

                        result.Append(addRes);

                        // Progress is reported in bytes of source position, at most once per
                        // 2,000,000 bytes advanced.
                        long filePos = curLowIndex * DataSample.SizeOfStatic();
                        if (filePos - updateProgressFilePosOn > 2 * 1000 * 1000)
                        {
                            updateProgressFilePosOn = filePos;
                            if (restoreProgressUpdate != null)
                                restoreProgressUpdate(filePos);
                        }

                        if (catchedException != null)
                            throw catchedException;
                    }
                }

                // The expected count is the source point count minus samplesCntAllowedToCopy. A
                // shortfall logs how many points could not be restored: for 1000 expected and 990
                // added, it logs 10. An excess logs how many extra points were added.
                long sourceSamplesCnt = lowIndexFileMapper.PointsCnt - samplesCntAllowedToCopy;
                if (faultDetected || sourceSamplesCnt != result.SamplesAdded)
                {
                    if (logLine.Length > 0)
                        logLine += "\r\n";
                    logLine += String.Format(SignalLocalization.localiz_RstrInf_SignalRestored.GetTranslation(), this.Name);
                    if (sourceSamplesCnt != result.SamplesAdded)
                    {
                        if (sourceSamplesCnt > result.SamplesAdded)
                            logLine += "(" + String.Format(SignalLocalization.localiz_RstrInf_NotRestorablePointsInfo.GetTranslation(), sourceSamplesCnt - (long)result.SamplesAdded) + ")";
                        else
                            logLine += "(" + String.Format(SignalLocalization.localiz_RstrInf_AdditionalRestoredPointsInfo.GetTranslation(), (long)result.SamplesAdded - sourceSamplesCnt) + ")";
                    }
                }
            }
            finally
            {
                // Releases pinned pages if an exception left them locked, and always disposes the
                // source storage.
                if (openCache)
                    FileMapperCache.Inst.UnlockPageUnload();
                openCache = false;

                if (lowIndexFileMapper != null)
                    lowIndexFileMapper.Dispose();
            }
            return result;
        }

    }
}
