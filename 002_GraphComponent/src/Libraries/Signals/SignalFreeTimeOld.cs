/*
 * Keeps a time series whose samples carry arbitrary, strictly increasing timestamps in a stack of
 * layers. Layer 0 holds the raw samples and each higher layer summarises ranges of the one below.
 * AddSamples is the single write path: under the write lock it drops samples not newer than
 * _LastAddedPoint, widens _dataRect and hands the rest to layer 0. Readers take the read lock, pin
 * cached pages with FileMapperCache.LockPageUnload/UnlockPageUnload, and search from the top layer
 * while reading raw points from layer 0. Any read exception becomes the shared _fileReadFault
 * flag, whose event fires only on the first fault, after the lock is released. Stored times
 * exclude XAxisAdditionalOffset: it is subtracted from incoming axis values and added to every
 * outgoing time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Libraries.Signals
{
    public class SignalFreeTimeOld : Signal<SignalLayerFreeTime>, ISignalFreeTime
    {
        /// <summary>
        /// Newest sample accepted so far; its time is the threshold a new sample must exceed. The
        /// sentinel discontinuity at negative infinity lets any finite first time through.
        /// </summary>
        protected DataSample _LastAddedPoint;

        /// <summary>
        /// Only sets the sentinel; layers are built later by InitNewSignal or InitOpenSignal
        /// through the static factories.
        /// </summary>
        protected SignalFreeTimeOld(string name, string group, string fileNameMask)
            : base(name, group, fileNameMask)
        {
            _LastAddedPoint = DataSample.CreateDiscontinuity(double.NegativeInfinity);
        }

        /// <summary>
        /// Picks the layer type by position: with no previousIndexer the layer is a SignalLayerLow
        /// holding raw points, otherwise a SignalLayerIndexer stacked on previousIndexer. The out
        /// flag reports whether the layer restored points on its own.
        /// </summary>
        protected override SignalLayerFreeTime CreateLayer(string fileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore,
                                                  out bool somePointsWasAutoRestored)
        {
            SignalLayerFreeTime indexer;
            if (previousIndexer == null)
            {
                indexer = new SignalLayerLow(fileNameMask, reason, false, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
            }
            else
            {
                indexer = new SignalLayerIndexer(fileNameMask, previousIndexer, reason, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
            }
            return indexer;
        }

        /// <summary>
        /// Puts layer 0's storage in in-place restore mode before asking layer 0 to rebuild the
        /// layers listed in _indexers.
        /// </summary>
        protected override void RestoreIndexersRecursive()
        {
            _indexers[0].Storage.InplaceRestoreModeActivated = true;
            _indexers[0].RestoreIndexersRecursive(_indexers);
        }

        /// <summary>
        /// Switches off in-place restore mode on every layer whose storage still has it set.
        /// </summary>
        protected override void VerifyThatAutoRestoreModeEnded()
        {
            foreach (SignalLayerFreeTime indexer in _indexers)
            {
                if (indexer.Storage.InplaceRestoreModeActivated)
                {
                    indexer.Storage.InplaceRestoreModeActivated = false;
                }
            }
        }

        /// <summary>
        /// After the base opens the stored layers, the threshold is seeded from the last stored
        /// point, so appended samples must be newer than what is already on disk.
        /// </summary>
        protected override void InitOpenSignal(bool allowTestResume, int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            base.InitOpenSignal(allowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);

            SignalLayerLow myLow = _GetMyLowIndexer();
            if (PointsCnt > 0)
            {
                // FullPointsCnt - 1 is the last raw point, e.g. 500 stored points give index 499.
                _LastAddedPoint = myLow.GetSample(myLow.FullPointsCnt - 1, false);
            }
            else
            {
                _LastAddedPoint = DataSample.CreateDiscontinuity(double.NegativeInfinity);
            }
        }

        /// <summary>
        /// Builds and opens an instance; the out flag reports whether opening restored data
        /// automatically.
        /// </summary>
        public static SignalFreeTimeOld OpenSignal(string name, string group, string fileNameMask, bool allowTestResume,
            int pointsCntForFirstStore, out bool signalAutomaticallyRestored)
        {
            SignalFreeTimeOld result = null;
            try
            {
                result = new SignalFreeTimeOld(name, group, fileNameMask);
                result.InitOpenSignal(allowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);
                return result;
            }
            catch
            {
                // A partly opened instance is disposed before the original exception is rethrown
                // unchanged.
                if (result != null)
                {
                    result.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Creates a fresh signal with the given sensor limits and caches layer 0 as the low layer
        /// straight after the layers exist.
        /// </summary>
        public static SignalFreeTimeOld CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            SignalFreeTimeOld newSig = new SignalFreeTimeOld(name, group, FileNameMask);
            newSig.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
            newSig._MyLowIndexer = newSig._indexers[0] as SignalLayerLow;
            return newSig;
        }

        /// <summary>
        /// Same steps as the file-based factory, but with no file name mask and zero points for the
        /// first store.
        /// </summary>
        public static SignalFreeTimeOld CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax)
        {
            SignalFreeTimeOld newSig = new SignalFreeTimeOld(name, group, "");
            newSig.InitNewSignal(sensorMin, sensorMax, 0);
            newSig._MyLowIndexer = newSig._indexers[0] as SignalLayerLow;
            return newSig;
        }

        /// <summary>
        /// Overload passing NaN for both sensor limits.
        /// </summary>
        public static SignalFreeTimeOld CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
        {
            return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }

        public static SignalFreeTimeOld CreateNewSignalMemoryBased(string name, string group)
        {
            return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
        }

        /// <summary>
        /// Flags combine bitwise: FreeTimeSingleValue always, with Memory added for memory-based
        /// signals.
        /// </summary>
        public override SignalType Type
        {
            get
            {
                SignalType result = SignalType.FreeTimeSingleValue;
                if (IsMemoryBased)
                {
                    result |= SignalType.Memory;
                }
                return result;
            }
        }

        /// <summary>
        /// Returns false with a NaN sample only when no layers exist. With layers but no samples it
        /// returns true with the negative-infinity discontinuity sentinel, so callers should check
        /// IsDiscontinuity.
        /// </summary>
        public bool TryGetLastSample(out DataSample sample)
        {
            if (_indexers.Count == 0)
            {
                sample = new DataSample(double.NaN, float.NaN);
                return false;
            }
            sample = _LastAddedPoint;
            return true;
        }

        /// <summary>
        /// Recomputes _dataRect from the top layer's summary over the whole time axis, then checks
        /// the layers agree. The first and last raw times must be finite, and every indexer layer's
        /// first range must start and last range must end at those same times. Any mismatch throws
        /// FileLoadException, which the catch turns into a read fault and a false result.
        /// </summary>
        protected override bool UpdateBoundsInfo()
        {
            bool fileBrokenn = false;
            bool res = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                try
                {
                    //all-time-locked
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        bool emptySignal;
                        FuzzyPoint tmpPoint1 = new FuzzyPoint(double.NegativeInfinity);
                        FuzzyPoint tmpPoint2 = new FuzzyPoint(double.PositiveInfinity);
                        // Searching between negative and positive infinity makes the top layer
                        // summarise every stored point.
                        DataRange dataRange = _indexers[_indexers.Count - 1].CreateDataRange(ref tmpPoint1, ref tmpPoint2, _indexers, out emptySignal);
                        if (emptySignal)
                        {
                            // No points: the rectangle collapses to zero.
                            _dataRect = new RectD(0, 0, 0, 0);
                        }
                        else
                        {
                            // Time span from the range's minimum and maximum times, value span
                            // from its minimum and maximum samples.
                            _dataRect = new RectD(dataRange.MinTime, dataRange.MaxTime, dataRange.MinSample.Value, dataRange.MaxSample.Value);
                            SignalLayerLow myLow = _GetMyLowIndexer();
                            //Check file correctness
                            double signalTimeMin = myLow.GetSample(0, true).Time;
                            double signalTimeMax = myLow.GetSample(myLow.FullPointsCnt - 1, true).Time;
                            if (double.IsNaN(signalTimeMin) || double.IsInfinity(signalTimeMin) ||
                                double.IsNaN(signalTimeMax) || double.IsInfinity(signalTimeMax))
                            {
                                throw new FileLoadException();
                            }
                            // Starts at 1 because layer 0 is the raw layer itself.
                            for (int i = 1; i < _indexers.Count; i++)
                            {
                                SignalLayerIndexer curIndexer = _indexers[i] as SignalLayerIndexer;
                                if (signalTimeMin != curIndexer.GetRangeX(0).MinTime || signalTimeMax != curIndexer.GetRangeX(curIndexer.ThisIndexerPointsCnt - 1).MaxTime)
                                {
                                    throw new FileLoadException();
                                }
                            }
                        }
                    }
                    catch
                    {
                        // fileBrokenn is true only on the transition into the fault state, so the
                        // event fires once until _fileReadFault is cleared elsewhere.
                        fileBrokenn = !_fileReadFault;
                        _fileReadFault = true;
                        res = false;
                    }
                }
                finally
                {
                    // Always runs, so the page-unload pin taken above is released on both the
                    // success path and the fault path.
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            // Raised after the write lock is released, so handlers run unlocked.
            if (fileBrokenn)
            {
                _RaiseFileReadFault();
            }
            return res;
        }

        /// <summary>
        /// Resets the threshold and asks the base to clear without notifying, then raises
        /// DataChanged once, outside the lock, if requested.
        /// </summary>
        public override bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
        {
            bool res = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                _LastAddedPoint = DataSample.CreateDiscontinuity(double.NegativeInfinity);
                res = base.Clear(sensorMin, sensorMax, false);
            }
            if (notifyDataChanged)
            {
                _RaiseDataChanged();
            }
            return res;
        }

        /// <summary>
        /// Builds one or more GraphSample entries per screen column of xAxis and copies them into
        /// data only on success. The early returns give true but leave res false, so the finally
        /// block still empties data. An abort or read fault returns false with data emptied.
        /// </summary>
        public override bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            bool fileBrokenn = false;
            bool res = false;
            try
            {
                var arrSize = xAxis.Length;
                // Capacity is twice the column count because a column can emit extra boundary
                // points besides its range entry.
                List<GraphSample> data_Samples = new List<GraphSample>(arrSize * 2);
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    //We already disposed - no-op
                    if (_disposed)
                    {
                        return true;
                    }
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || arrSize == 0)
                    {
                        return true;
                    }
                    if (_indexers.Count <= 0)
                    {
                        return true;
                    }

                    // Pinned only for the rendering pass. The catch swallows every exception, so
                    // the unlock below is always reached.
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        _InternalGetGraphData(xAxis, asyncAbort, ref data_Samples);
                        res = true;
                    }
                    catch
                    {
                        fileBrokenn = !_fileReadFault;
                        _fileReadFault = true;
                        res = false;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();
                    // An abort during rendering discards the partial result even when no exception
                    // occurred.
                    res &= !asyncAbort.Aborted;
                    if (res)
                    {
                        Array.Resize(ref data, data_Samples.Count);
                        data_Samples.CopyTo(data, 0);
                        // The value transform is applied to the copied array, not to the internal
                        // list.
                        Transform.ListTransform(data);
                        return true;
                    }

                    return false;
                }
            }
            finally
            {
                if (!res)
                {
                    Array.Resize(ref data, 0);
                }
                if (fileBrokenn)
                {
                    _RaiseFileReadFault();
                }
            }
        }

        /// <summary>
        /// Walks the screen columns left to right, asking the top layer for the min/max sample in
        /// each column's time slice. Between ranges it inserts single points and discontinuity
        /// markers so that lines join across empty columns and break at gaps. pointIndex carries
        /// the next raw index from one column to the next, so each column's search continues where
        /// the previous one ended.
        /// </summary>
        internal void _InternalGetGraphData(IAxis xAxis, AbortFlag asyncAbort,
                                                   ref List<GraphSample> data_samples)
        {
            // Axis values include the offset; subtracting it gives stored times for the search,
            // and it is added back to every emitted point.
            double timeShift = XAxisAdditionalOffset;

            SignalLayerLow myLow = _GetMyLowIndexer();
            SignalLayerFreeTime top = _indexers[_indexers.Count - 1];

            var axisMinVal = xAxis.MinValue - timeShift;

            long pointIndex = top.FindPointIndexByTime(axisMinVal);

            if (asyncAbort.Aborted)
            {
                return;
            }

            // The raw point just before the first searched index is emitted first, so the line
            // enters from the left edge instead of starting at the first visible point.
            DataSample prevSample;
            if (pointIndex > 0)
            {
                prevSample = myLow.GetSample(pointIndex - 1, true);
            }
            else
            {
                prevSample = DataSample.Discontinuity;
            }

            var prevIsDiscontinuity = prevSample.IsDiscontinuity;
            var prevIsRange = !prevIsDiscontinuity;
            if (!prevIsDiscontinuity)
            {
                // The screen x is floored and clamped to Int16.MinValue so a point far left of the
                // axis does not overflow the int conversion.
                int xx = (int)Math.Max(Int16.MinValue, Math.Floor(xAxis.ValueToScreen(prevSample.Time + timeShift)));
                data_samples.Add(new GraphSample(xx, new PointD(prevSample.Time + timeShift, prevSample.Value)));
            }

            // Each column's slice gets fuzzy bounds of a third of a pixel on either side of its
            // exact edge. Column 0 starts at pixel 0, and every later column reuses the previous
            // column's end.
            FuzzyPoint begin;
            begin.Value = xAxis.ScreenToValue(0.0) - timeShift;
            begin.FuzzyMin = xAxis.ScreenToValue(-1.0 / 3.0) - timeShift;
            begin.FuzzyMax = xAxis.ScreenToValue(1.0 / 3.0) - timeShift;
            // Raw points consumed by the previous column; 0 after a discontinuity.
            long perSample = 1;
            for (int s = 0; s < xAxis.Length; s++)
            {
                var pointIndex_ = pointIndex;
                // Stops once every raw point has been consumed; the tail steps below then finish
                // the line.
                if (pointIndex_ >= myLow.FullPointsCnt)
                {
                    break;
                }

                var last = xAxis.ScreenToValue(s + 1) - timeShift;
                FuzzyPoint end;
                end.Value = last;
                end.FuzzyMin = xAxis.ScreenToValue(s + 1 - 1.0 / 3.0) - timeShift;
                end.FuzzyMax = xAxis.ScreenToValue(s + 1 + 1.0 / 3.0) - timeShift;

                bool emptySignal;
                // Searches from pointIndex_ and returns in pointIndex the index after the last
                // point it covered, so pointIndex - pointIndex_ is the point count of this column.
                DataRange dataRange = top.CreateDataRange(ref begin, ref end, _indexers, pointIndex_, out pointIndex, out emptySignal);
                if (asyncAbort.Aborted)
                {
                    return;
                }
                // An empty column emits nothing, but it clears prevIsRange so the next non-empty
                // column adds connecting points.
                if (emptySignal)
                {
                    prevIsRange = false;
                    begin = end;
                    continue;
                }

                // A gap in the data marks the state so the next range is preceded by a
                // discontinuity marker.
                if (dataRange.IsDiscontinuity)
                {
                    perSample = 0;
                    prevIsRange = false;
                    prevIsDiscontinuity = true;
                    begin = end;
                    continue;
                }

                // Runs only when this range follows empty columns or a gap and is not at the very
                // first point.
                if (!prevIsRange && pointIndex_ > 0)
                {
                    if (prevIsDiscontinuity)
                    {
                        // The marker goes midway between this column and the last emitted x, e.g.
                        // last x 10 and s 14 give 12.
                        var screenPos = s;
                        if (data_samples.Count > 0)
                        {
                            screenPos = (screenPos + data_samples[data_samples.Count - 1].ScreenPosX) / 2;
                        }

                        data_samples.Add(GraphSample.Discontinuity(screenPos));
                    }
                    else
                    {
                        DataSample prev;
                        // When the previous non-empty column held more than one point, its last
                        // raw point is added at its exact x to finish that segment; negative x is
                        // skipped.
                        if ((data_samples.Count > 0) && (perSample > 1))
                        {
                            prev = myLow.GetSample(pointIndex_ - 1, true);

                            int x = (int)xAxis.ValueToScreenSaturated(prev.Time + timeShift);
                            if (x >= 0)
                            {
                                data_samples.Add(new GraphSample(x, new PointD(prev.Time + timeShift, prev.Value)));
                            }
                        }
                        // When this column holds more than one point, its first raw point is
                        // emitted at column s ahead of the range.
                        if (pointIndex > pointIndex_ + 1)
                        {
                            prev = myLow.GetSample(pointIndex_, true);
                            data_samples.Add(new GraphSample(s, new PointD(prev.Time + timeShift, prev.Value)));
                        }
                    }
                }

                // Range entry carrying both extreme samples with their shifted times.
                data_samples.Add(new GraphSample(s, new PointD(dataRange.MinSample.Time + timeShift, dataRange.MinSample.Value), new PointD(dataRange.MaxSample.Time + timeShift, dataRange.MaxSample.Value)));
                prevIsRange = true;
                prevIsDiscontinuity = false;
                // Example: starting at index 40 and ending at 43 means three points fell in this
                // column.
                perSample = pointIndex - pointIndex_;
                begin = end;
            }

            // If the output ends with a range, the last consumed raw point is added at its exact
            // x, when x is positive, so the line ends on a real sample.
            if ((pointIndex > 0) && (data_samples.Count > 0))
            {
                if (!prevIsDiscontinuity && data_samples[data_samples.Count - 1].IsRange)
                {
                    prevSample = myLow.GetSample(pointIndex - 1, true);

                    int x = (int)xAxis.ValueToScreenSaturated(prevSample.Time + timeShift);
                    if (x > 0)
                    {
                        data_samples.Add(new GraphSample(x, new PointD(prevSample.Time + timeShift, prevSample.Value)));
                    }
                }
            }

            // If rendering ended on empty columns with points still beyond the axis, the next
            // point is added so the line continues off the right edge; x is capped at
            // int.MaxValue.
            if (!prevIsRange && !prevIsDiscontinuity && (pointIndex < myLow.FullPointsCnt))
            {
                DataSample next = myLow.GetSample(pointIndex, true);
                var x = (int)Math.Min(int.MaxValue, xAxis.ValueToScreen(next.Time + timeShift));
                data_samples.Add(new GraphSample(x, new PointD(next.Time + timeShift, next.Value)));
            }
        }

        /// <summary>
        /// Copies count raw samples starting at index from layer 0 into data, then applies the
        /// transform and time offset.
        /// </summary>
        public override bool GetTableData(long index, int count, ref DataSample[] data)
        {
            bool fileBrokenn = false;
            bool res = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                data = null;
                // index may equal PointsCnt; the clamp below then reduces count to zero. Other
                // out-of-range indexes return an empty array with true.
                if (index < 0 || index > PointsCnt)
                {
                    if (data == null)
                    {
                        data = new DataSample[0];
                    }
                    else if (data.Length != 0)
                    {
                        Array.Resize(ref data, 0);
                    }
                    return true;
                }
                // Clamped to the points that remain, e.g. 100 points, index 90, count 50 gives
                // count 10.
                if (index + count > PointsCnt)
                {
                    count = (int)(PointsCnt - index);
                }

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    res &= (_indexers[0] as SignalLayerLow).GetTableData(index, count, ref data);
                }
                catch
                {
                    res = false;
                    fileBrokenn = !_fileReadFault;
                    _fileReadFault = true;
                }
                FileMapperCache.Inst.UnlockPageUnload();
                if (res)
                {
                    // Transform and offset are applied only when the read succeeded.
                    if (!Transform.IsEmpty())
                    {
                        Transform.ListTransform(data);
                    }
                    if (XAxisAdditionalOffset != 0)
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i].ShiftTime(XAxisAdditionalOffset);
                        }
                    }
                }
            }
            if (fileBrokenn)
            {
                _RaiseFileReadFault();
            }
            return res;
        }

        /// <summary>
        /// Raw stored time plus the offset. It takes no lock itself and passes the caller's locking
        /// flag through to the low layer.
        /// </summary>
        public override double GetPointTime(long nIndex, bool assumeOptimizedLockCall)
        {
            return _GetMyLowIndexer().GetSample(nIndex, assumeOptimizedLockCall).Time + XAxisAdditionalOffset;
        }

        /// <summary>
        /// Returns the index whose stored time matches x once the offset is removed. Times at or
        /// before the left bound give 0 and times past the right bound give PointsCnt, both without
        /// searching.
        /// </summary>
        public override long FindPointByX(double x)
        {
            bool fileBrokenn = false;
            long res = 0;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                x -= XAxisAdditionalOffset;
                if (x <= _dataRect.Left)
                {
                    return 0;
                }
                if (x > _dataRect.Right)
                {
                    return PointsCnt;
                }

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    // The top layer searches first because each of its entries covers the most
                    // points.
                    res = _indexers[_indexers.Count - 1].FindPointIndexByTime(x);
                }
                catch
                {
                    fileBrokenn = !_fileReadFault;
                    _fileReadFault = true;
                    // On a read fault the result falls back to index 0.
                    res = 0;
                }
                FileMapperCache.Inst.UnlockPageUnload();
            }
            if (fileBrokenn)
            {
                _RaiseFileReadFault();
            }
            return res;
        }

        #region Assured optimized LockCalls!
        /// <summary>
        /// Cached layer 0 as SignalLayerLow, set by the creation factories or lazily on first use.
        /// </summary>
        SignalLayerLow _MyLowIndexer;

        /// <summary>
        /// lock(this) only guards the lazy assignment; once the field is set, callers get the
        /// cached reference.
        /// </summary>
        SignalLayerLow _GetMyLowIndexer()
        {
            lock (this)
            {
                if (_MyLowIndexer == null)
                {
                    _MyLowIndexer = _indexers[0] as SignalLayerLow;
                }
            }
            return _MyLowIndexer;
        }
        #endregion

        /// <summary>
        /// Finds the minimum and maximum samples among count points starting at fromPoint,
        /// returning their times with the offset added. Returns false when there are no layers, the
        /// range is empty, or a read fault occurs.
        /// </summary>
        public bool CreateDataRange(long fromPoint, long count, out DataSample minPoint, out DataSample maxPoint)
        {
            bool fileBrokenn = false;
            bool res = false;
            minPoint = new DataSample();
            maxPoint = new DataSample();
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                if (_indexers.Count <= 0)
                {
                    return false;
                }

                long resPointsCnt = fromPoint + count;
                // Stored times, without XAxisAdditionalOffset, as the layer search expects. When
                // the range reaches the last point, the end is open.
                double timeBegin = _GetMyLowIndexer().GetSample(fromPoint, true).Time;
                // The end bound is the time of the first point after the range, e.g. fromPoint 10
                // and count 5 use point 15's time.
                double timeEnd = double.PositiveInfinity;
                if (resPointsCnt < PointsCnt)
                {
                    timeEnd = _GetMyLowIndexer().GetSample(resPointsCnt, true).Time;
                }

                FuzzyPoint tmpPoint1 = new FuzzyPoint(timeBegin);
                FuzzyPoint tmpPoint2 = new FuzzyPoint(timeEnd);

                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    bool emptySignal;
                    // resPointsCnt is reused here as the out index of the search; its earlier
                    // value is no longer needed.
                    DataRange range = _indexers[_indexers.Count - 1].CreateDataRange(ref tmpPoint1, ref tmpPoint2, _indexers, fromPoint, out resPointsCnt, out emptySignal);
                    res = !emptySignal;
                    if (res)
                    {
                        minPoint = range.MinSample;
                        maxPoint = range.MaxSample;
                        minPoint.ShiftTime(XAxisAdditionalOffset);
                        maxPoint.ShiftTime(XAxisAdditionalOffset);
                    }
                }
                catch
                {
                    fileBrokenn = !_fileReadFault;
                    _fileReadFault = true;
                    res = false;
                }
                FileMapperCache.Inst.UnlockPageUnload();
            }
            if (fileBrokenn)
            {
                _RaiseFileReadFault();
            }
            return res;
        }

        /// <summary>
        /// Wraps one sample in a list so both overloads share the same rules.
        /// </summary>
        public AddSamplesResult AddSamples(DataSample sample)
        {
            List<DataSample> sampArr = new List<DataSample>(1);
            sampArr.Add(sample);
            return AddSamples(sampArr);
        }

        /// <summary>
        /// Appends samples in time order and reports what was added and why the rest were skipped.
        /// Samples not newer than the last accepted one are removed from the caller's list and
        /// later classified. They count as duplicates when they equal the stored point at the same
        /// time, and as non-chronological otherwise. Fault and DataChanged events are raised only
        /// after the write lock is released.
        /// </summary>
        public AddSamplesResult AddSamples(List<DataSample> samples)
        {
            AddSamplesResult result = new AddSamplesResult();
            if (samples.Count == 0)
            {
                return result;
            }

            bool raiseWriteError = false;
            bool raiseWriteOk = false;
            bool raisReadError = false;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                // After disposal nothing is stored and every sample counts as SkippedOthers.
                if (_disposed)
                {
                    result.SkippedOthers = (uint)samples.Count;
                    return result;
                }

                List<DataSample> duplicatedLTEsamples;
                // Fast path: if both the first and the last sample are not newer than the
                // threshold, the whole batch is treated as rejected without scanning each element.
                if ((samples[samples.Count - 1].Time <= _LastAddedPoint.Time) && (samples[0].Time <= _LastAddedPoint.Time))
                {
                    result.SkippedNonChronological = (uint)samples.Count;
                    duplicatedLTEsamples = samples; samples = null;
                }
                else
                {
                    // On an empty store the value bounds become NaN, so the first real value sets
                    // both Top and Bottom.
                    if (_indexers[0].FullPointsCnt == 0)
                    {
                        _dataRect.Top = _dataRect.Bottom = double.NaN;
                    }
                    duplicatedLTEsamples = new List<DataSample>(samples.Count);
                    // Each run of stale samples is cut out of the list in one RemoveRange. Example
                    // with threshold 5 and times 3,6,4,4,7: 3 is removed, 6 becomes the threshold,
                    // the run 4,4 is removed, and 7 is accepted, leaving 6,7 with three skipped.
                    for (int i = 0; i < samples.Count; i++)
                    {
                        if (samples[i].Time <= _LastAddedPoint.Time)
                        {
                            int j = i + 1;
                            for (; j < samples.Count; j++)
                            {
                                if (_LastAddedPoint.Time < samples[j].Time)
                                {
                                    break;
                                }
                            }
                            duplicatedLTEsamples.AddRange(samples.GetRange(i, j - i));
                            samples.RemoveRange(i, j - i);
                            result.SkippedNonChronological += (uint)(j - i);
                            // If the run reached the end of the list, there is nothing left at
                            // index i to accept.
                            if (samples.Count == i)
                            {
                                break;
                            }
                        }
                        _LastAddedPoint = samples[i];
                        // Discontinuities move the time threshold but never widen the value
                        // bounds.
                        if (!_LastAddedPoint.IsDiscontinuity)
                        {
                            if (double.IsNaN(_dataRect.Top) || (_dataRect.Top < _LastAddedPoint.Value))
                            {
                                _dataRect.Top = _LastAddedPoint.Value;
                            }
                            if (double.IsNaN(_dataRect.Bottom) || (_LastAddedPoint.Value < _dataRect.Bottom))
                            {
                                _dataRect.Bottom = _LastAddedPoint.Value;
                            }
                        }
                    }
                    // The first batch on an empty store sets the left and right time bounds to its
                    // first sample's time.
                    if (samples.Count > 0)
                    {
                        if (_indexers[0].FullPointsCnt == 0)
                        {
                            _dataRect.Right = _dataRect.Left = samples[0].Time;
                        }
                    }
                    try
                    {
                        // Any entries the low layer removes from the list during the add are
                        // reported below as skipped discontinuities.
                        var pointsCntBeforeAdd = samples.Count;
                        if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSample(samples), _indexers))
                        {
                            // Write fault and recovery events are raised only when the state
                            // flips, not on every batch.
                            if (!_fileWriteFault)
                            {
                                _fileWriteFault = true;
                                raiseWriteError = true;
                            }
                        }
                        else
                        {
                            if (_fileWriteFault)
                            {
                                _fileWriteFault = false;
                                raiseWriteOk = true;
                            }
                        }
                        // The right bound follows the last accepted time even when the low layer
                        // reported a write failure.
                        _dataRect.Right = _LastAddedPoint.Time;
                        result.SamplesAdded = (uint)samples.Count;
                        result.SkippedDiscontinuity = (uint)pointsCntBeforeAdd - result.SamplesAdded;
                    }
                    catch
                    {
                        raisReadError |= !_fileReadFault;
                        _fileReadFault = true;
                    }
                }

                // For each rejected sample, stored points are read starting at the index found for
                // its time, and consecutive matches are counted in one pass. After a mismatch the
                // read length halves, with a floor of 10, e.g. 200, 100, 50, 25, 12, 10.
                DataSample[] listedDuplicates = null;
                uint sampleSameTs = 0;
                int rangeLen = duplicatedLTEsamples.Count;
                for (int i = 0; i < duplicatedLTEsamples.Count; i++)
                {
                    FileMapperCache.Inst.LockPageUnload();
                    long pointIndex;
                    bool r;
                    try
                    {
                        // The search index comes from the top layer, and the raw samples are read
                        // from layer 0.
                        pointIndex = _indexers[_indexers.Count - 1].FindPointIndexByTime(duplicatedLTEsamples[i].Time);
                        r = (_indexers[0] as SignalLayerLow).GetTableData(pointIndex,
                          Math.Min(rangeLen, duplicatedLTEsamples.Count - i), ref listedDuplicates);
                    }
                    catch
                    {
                        raisReadError |= !_fileReadFault;
                        _fileReadFault = true;
                        FileMapperCache.Inst.UnlockPageUnload();
                        break;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();

                    if (!r)
                    {
                        break;
                    }
                    // No stored point equal to the rejected sample: it stays counted as
                    // non-chronological.
                    if ((listedDuplicates == null) || (listedDuplicates.Length == 0) ||
                        (listedDuplicates[0] != duplicatedLTEsamples[i]))
                    {
                        rangeLen = Math.Max(rangeLen / 2, 10);
                    }
                    else
                    {
                        // Following rejected samples are matched against following stored points
                        // until the first difference. The read length is capped at the rejected
                        // samples remaining, so i + 1 stays in bounds.
                        sampleSameTs++;
                        for (int x = 1; x < listedDuplicates.Length; x++)
                        {
                            if (listedDuplicates[x] != duplicatedLTEsamples[i + 1])
                            {
                                break;
                            }
                            i++;
                            sampleSameTs++;
                        }
                    }
                }
                // Matched samples move from the non-chronological count to the duplicate count, so
                // each skipped sample is counted once.
                if (sampleSameTs > 0)
                {
                    result.SkippedNonChronological -= sampleSameTs;
                    result.SkippedDuplicates += sampleSameTs;
                }
            }

            if (result.SamplesAdded > 0)
            {
                _RaiseDataChanged();
            }

            if (raisReadError)
            {
                _RaiseFileReadFault();
            }

            if (raiseWriteError)
            {
                _RaiseFileWriteFault();
            }
            else if (raiseWriteOk)
            {
                _RaiseFileWriteRestored();
            }
            return result;
        }

        /// <summary>
        /// Progress callback; returning false stops verification early.
        /// </summary>
        public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);

        /// <summary>
        /// Reads every raw point and checks that times are finite and strictly increasing. Each
        /// summary entry of the higher layers must equal the min/max range rebuilt from the points
        /// beneath it. A mismatch throws with the offending raw index, sets the read fault and
        /// rethrows.
        /// </summary>
        public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
        {
            SignalLayerLow lowLayer = _GetMyLowIndexer();
            // Index 0 stays null; higher layer k sits at index k, and the loop below only reads
            // index i + 1.
            SignalLayerIndexer[] higherLayers = new SignalLayerIndexer[_indexers.Count];
            for (int i = 1; i < _indexers.Count; i++)
            {
                higherLayers[i] = _indexers[i] as SignalLayerIndexer;
            }
            // rangeReady[i] accumulates what the next entry of layer i + 1 must equal; NaN ranges
            // mean nothing has been accumulated yet.
            DataRange[] rangeReady = new DataRange[_indexers.Count];
            for (int i = 0; i < _indexers.Count; i++)
            {
                rangeReady[i] = DataRange.CreateNaN();
            }

            long lowPointIndex = 0;
            // Starts at -1, so the first point's time must be greater than -1.
            double prevVal = -1;
            bool fileBrokenn = false;
            try
            {
                //Starting-unlocking
                long curWatchStepEnd = Math.Min(1000000, lowLayer.FullPointsCnt);
                // The pin is released and retaken every million points, which gives the cache a
                // chance to unload pages during long scans. The finally block releases the last
                // pin, including after an early return.
                FileMapperCache.Inst.LockPageUnload();
                //all-time-locked
                {
                    while (lowPointIndex < lowLayer.FullPointsCnt)
                    {
                        if (lowPointIndex >= curWatchStepEnd)
                        {
                            FileMapperCache.Inst.UnlockPageUnload();
                            FileMapperCache.Inst.LockPageUnload();
                            curWatchStepEnd = Math.Min(curWatchStepEnd + 1000000, lowLayer.FullPointsCnt);
                            // Progress is reported only at these million-point boundaries.
                            if (progressFunc != null && !progressFunc(lowPointIndex))
                            {
                                return;
                            }
                        }

                        // Consumes one group of raw points, the size of the low layer's index
                        // compression, or fewer at the end of the data.
                        for (int jj = 0; jj < lowLayer.GetIndexCompression(); jj++)
                        {
                            DataSample curPoint = lowLayer.GetSample(lowPointIndex, true);
                            if (double.IsNaN(curPoint.Time) || double.IsInfinity(curPoint.Time) || curPoint.Time <= prevVal)
                            {
                                throw new Exception(string.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), lowPointIndex));
                            }
                            prevVal = curPoint.Time;
                            rangeReady[0].Union(ref curPoint);
                            lowPointIndex++;
                            if (lowPointIndex >= lowLayer.FullPointsCnt)
                            {
                                break;
                            }
                        }

                        // Index of the layer 1 entry that summarises the group just read.
                        long curInd = (lowPointIndex - 1) / lowLayer.GetIndexCompression();
                        int i = 0;
                        for (; i + 1 < higherLayers.Length; i++)
                        {
                            // Example with compression 4: raw points 12 to 15 give curInd 3, which
                            // is checked against layer 1 entry 3. Because 4 % 4 is 0, curInd
                            // becomes 0 and layer 2 entry 0 is checked next.
                            DataRange curRange = higherLayers[i + 1].GetRangeX(curInd);
                            if (curRange.MaxTime != rangeReady[i].MaxTime || curRange.MinTime != rangeReady[i].MinTime ||
                                curRange.MaxSample != rangeReady[i].MaxSample || curRange.MinSample != rangeReady[i].MinSample)
                            {
                                throw new Exception(string.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), lowPointIndex));
                            }

                            rangeReady[i + 1].Union(ref curRange);

                            // Moves up only when this entry completes a group of the next layer,
                            // or when the data has ended so partial groups must be checked.
                            if (lowPointIndex < lowLayer.FullPointsCnt &&
                                ((curInd + 1) % higherLayers[i + 1].GetIndexCompression()) != 0)
                            {
                                break;
                            }

                            curInd /= higherLayers[i + 1].GetIndexCompression();
                        }
                        // Layers that were checked start accumulating afresh; higher layers keep
                        // their partial sums.
                        for (; i >= 0; i--)
                        {
                            rangeReady[i] = DataRange.CreateNaN();
                        }
                    }
                }
            }
            catch
            {
                // Only the first fault raises the event; the exception still reaches the caller.
                fileBrokenn = !_fileReadFault;
                _fileReadFault = true;
                throw;
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();
                if (fileBrokenn)
                {
                    _RaiseFileReadFault();
                }
            }
        }

        /// <summary>
        /// Fills an empty signal from another signal's stored files. Any failure disposes all
        /// layers and deletes this signal's files, so no partial import remains. Unless
        /// allowEmptyFile is set, importing no samples is an error.
        /// </summary>
        public override AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
        {
            // The destination must have no points.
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
                // The file list is taken before the layers are disposed and cleared. Delete errors
                // are ignored so the original exception is what gets rethrown.
                List<string> usedFiles = UsedFiles;

                using (new SetLockRW(_locker, SetLockRW.Access.Write))
                {
                    foreach (SignalLayerFreeTime indexer in _indexers)
                    {
                        indexer.Dispose();
                    }
                    _indexers.Clear();
                }

                foreach (string f in usedFiles)
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                    }
                }
                throw;
            }
            // This check runs after a successful copy, so its exception leaves the imported layers
            // in place.
            if (result.SamplesAdded == 0 && !allowEmptyFile)
            {
                throw new Exception(SignalLocalization.localiz_RstrErr_EmptySignalFile.GetTranslation());
            }
            return result;
        }

        /// <summary>
        /// Copies every readable sample from restore storage through AddSamples in blocks of
        /// 100,000 and builds a log line describing any damage. Header or count problems are
        /// reported in logLine rather than thrown. Read exceptions are rethrown after the block
        /// read so far has been added.
        /// </summary>
        public override AddSamplesResult AppendFromFile(string sourcePathAndFileMask, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine)
        {
            logLine = "";
            bool addConfigErr = false;
            AddSamplesResult result = new AddSamplesResult();
            FileMapperStorage_DataSample RestorationTarget = null;
            bool inLock = false;
            try
            {
                // Inserts a 0 before the placeholder, e.g. a mask ending in "_{0}.dat" becomes
                // "_0{0}.dat".
                sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");
                long OldPointsCnt;
                byte[] oldConfigArr;
                // Also yields the point count recorded for the storage and its stored
                // configuration bytes.
                RestorationTarget = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.OpenStorageForRestore(sourcePathAndFileMask, out OldPointsCnt, out oldConfigArr);

                int cfgIndex = 0;
                // The configuration must parse and use every stored byte; otherwise a
                // damaged-header message is logged and the copy continues.
                if (!ApplyStoredConfig(oldConfigArr, ref cfgIndex) || (cfgIndex != oldConfigArr.Length))
                {
                    logLine = string.Format(SignalLocalization.localiz_RstrErr_HeaderDamaged.GetTranslation(), Name);
                }
                // A recorded count of zero marks the restore as irregular, so the restored-signal
                // message is logged.
                if (OldPointsCnt == 0)
                {
                    addConfigErr = true;
                }

                // Shrinks to the last good index if the reader stops early, which ends the loop.
                long newRestorationTargetEndPointIndex = RestorationTarget.PointsCnt;
                if (newRestorationTargetEndPointIndex > 0)
                {
                    long restoreProgress = 0;
                    long curPointIndex = 0;

                    const int COPY_STEP_PTS = 100 * 1000;
                    List<DataSample> restoreTemp = new List<DataSample>(COPY_STEP_PTS);

                    //Excluding upgrade to "locking dependency":
                    FileMapperCache.Inst.LockPageUnload();
                    // Tracks whether the pin is held, so the finally block releases it only when
                    // needed.
                    inLock = true;
                    //all-time-locked except re-lock on each data block copying
                    {
                        var reader = RestorationTarget.GetPointIterator(0);
                        while (curPointIndex < newRestorationTargetEndPointIndex)
                        {
                            // After a block is added the pin is retaken and the reader's pointer
                            // is refreshed, because the cache may have moved pages while unpinned.
                            if (!inLock)
                            {
                                //Excluding upgrade to "locking dependency":
                                FileMapperCache.Inst.LockPageUnload();
                                inLock = true;
                                reader.UpdatePointerAfterCacheOptimize();
                            }
                            long cpySts = Math.Min(COPY_STEP_PTS, newRestorationTargetEndPointIndex - curPointIndex);
                            restoreTemp.Clear();
                            {
                                DataSample sample = new DataSample();
                                Exception curEx = null;
                                try
                                {
                                    for (long x = 0; x < cpySts; x++)
                                    {
                                        // A failed read or move ends the copy at the points read
                                        // so far.
                                        if (!reader.GetCurPoint(ref sample))
                                        {
                                            newRestorationTargetEndPointIndex = curPointIndex;
                                            break;
                                        }
                                        restoreTemp.Add(sample);
                                        curPointIndex++;
                                        if (!reader.MoveNext())
                                        {
                                            newRestorationTargetEndPointIndex = curPointIndex;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    curEx = e;
                                }
                                // Unpinned before AddSamples, which takes the write lock and pins
                                // pages itself.
                                FileMapperCache.Inst.UnlockPageUnload();
                                inLock = false;
                                AddSamplesResult result2 = AddSamples(restoreTemp);

                                // Any block that does not add all its points, whether skipped or
                                // cut short, marks the result for the log.
                                if (result2.SamplesAdded != cpySts)
                                {
                                    addConfigErr = true;
                                }
                                result.Append(result2);

                                // Progress is measured in bytes and reported only after more than
                                // 2,000,000 bytes beyond the last report.
                                long newRestoreProgress = curPointIndex * DataSample.SizeOfStatic();
                                const long ALLOW_STEP_SIZE_BYTES = 2000000;
                                if (newRestoreProgress - restoreProgress > ALLOW_STEP_SIZE_BYTES)
                                {
                                    restoreProgress = newRestoreProgress;
                                    if (restoreProgressUpdate != null)
                                    {
                                        restoreProgressUpdate(newRestoreProgress);
                                    }
                                }

                                // The exception is rethrown only after the block read before it
                                // has been stored.
                                if (curEx != null)
                                {
                                    throw curEx;
                                }
                            }
                        }
                    }
                }
                // Compares the points the storage holds beyond its recorded count with the points
                // actually added, and logs how many were lost or gained.
                long addedPoints = RestorationTarget.PointsCnt - OldPointsCnt;
                if (addConfigErr || (addedPoints != result.SamplesAdded))
                {
                    if (logLine.Length > 0)
                    {
                        logLine += "\r\n";
                    }
                    logLine += string.Format(SignalLocalization.localiz_RstrInf_SignalRestored.GetTranslation(), Name);
                    if (addedPoints != result.SamplesAdded)
                    {
                        if (addedPoints > result.SamplesAdded)
                        {
                            logLine += ("(" + string.Format(SignalLocalization.localiz_RstrInf_NotRestorablePointsInfo.GetTranslation(), (addedPoints - result.SamplesAdded)) + ")");
                        }
                        else
                        {
                            logLine += ("(" + string.Format(SignalLocalization.localiz_RstrInf_AdditionalRestoredPointsInfo.GetTranslation(), (result.SamplesAdded - addedPoints)) + ")");
                        }
                    }
                }
            }
            finally
            {
                // Releases a pin still held after an exception and disposes the restore storage on
                // every path.
                if (inLock)
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
                inLock = false;
                if (RestorationTarget != null)
                {
                    RestorationTarget.Dispose();
                }
            }
            return result;
        }
    }
}
