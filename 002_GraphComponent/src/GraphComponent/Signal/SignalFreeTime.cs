/*
 * Keeps a time series whose samples carry their own strictly increasing timestamps, stored as a
 * stack of layers: the first layer holds the raw samples and each later layer keeps per-block
 * summaries (time span, min/max sample, average) of the layer below. Writers append through
 * AddSamples, which drops samples not newer than _LastAddedPoint, widens the value bounds in
 * _dataRect and hands the rest to the raw layer, which updates the summary layers. Readers take
 * the read side of _locker and hold FileMapperCache page unloading off while touching layers; any
 * exception becomes a file-read fault whose event is raised once, after the lock is released.
 * Screen output is built by _InternalGetGraphData, which walks the top layer pixel by pixel and
 * falls back to raw samples at gaps and edges. Instances are made only through the static
 * factories, which run InitOpenSignal or InitNewSignal right after construction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using GraphComponent.Helpers;

namespace GraphComponent.Signal
{
    /// <summary>
    /// Layers live in the inherited _indexers list; the code assumes entry 0 is the raw
    /// SignalLayerLow and entries 1 and up are SignalLayerProbValIndexer, the order CreateLayer
    /// builds them in.
    /// </summary>
    public class SignalFreeTime :
        Signal<SignalLayerFreeTime>,
        ISignalFreeTime,
        IDataSourceWithProb
    {
        #region Protected fields
        /// <summary>
        /// Newest accepted sample; a Time of NegativeInfinity means nothing has been added, so
        /// AddSamples accepts any finite first time.
        /// </summary>
        protected DataSample      _LastAddedPoint;
        #endregion


        #region Private fields
        /// <summary>
        /// Cached cast of _indexers[0], set by the factories or lazily by _GetMyLowIndexer.
        /// </summary>
        private SignalLayerLow    _MyLowIndexer;
        #endregion


        #region constructors
        /// <summary>
        /// Protected so that objects come only from the factories, which finish setup with an Init
        /// call.
        /// </summary>
        protected SignalFreeTime(string name,  string group, string fileNameMask) :
            base(name, group, fileNameMask)
        {
            _LastAddedPoint.Time = double.NegativeInfinity;
            _LastAddedPoint.Value = 0;
        }

        /// <summary>
        /// The first layer (no previous one) is the raw sample layer; each later layer is an
        /// indexer built over the previous one, giving the raw-then-summary order the rest of the
        /// class relies on.
        /// </summary>
        protected override SignalLayerFreeTime CreateLayer(string fileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore)
        {
            if (previousIndexer == null)
            {
                return new SignalLayerLowInProbablSignal(fileNameMask, reason, pointsCntBeforeFirstStore, this);
            }
            else
            {
                return new SignalLayerProbValIndexer(fileNameMask, previousIndexer, reason, false, pointsCntBeforeFirstStore, this);
            }
        }

        /// <summary>
        /// Runs after base has opened the layers, then reloads _LastAddedPoint so appends after a
        /// reopen continue strictly after the stored data.
        /// </summary>
        protected override void InitOpenSignal(bool AllowTestResume, int pointsCntForFirstStore)
        {
            base.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);
            SignalLayerLow ind = _GetMyLowIndexer();
            if (PointsCnt > 0)
            {
                // Last stored sample; with 10 stored points this reads index 9.
                _LastAddedPoint = ind.GetSample(ind.FullPointsCnt - 1);
            }
            else
            {
                _LastAddedPoint.Time = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// If construction or opening throws, the half-built object is disposed so its files and
        /// layers are released, and the original exception is rethrown.
        /// </summary>
        public static SignalFreeTime OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore)
        {
            SignalFreeTime obj = null;
            try
            {
                obj = new SignalFreeTime(name, group, FileNameMask);
                obj.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);
                return obj;
            }
            catch 
            {
                if (obj != null)
                {
                    obj.Dispose();
                }
                throw;
            }
        }

        public static SignalFreeTime CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            SignalFreeTime obj = new SignalFreeTime(name, group, FileNameMask);
            obj.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
            // Caches the raw layer now; InitNewSignal has just created it as _indexers[0].
            obj._MyLowIndexer = obj._indexers[0] as SignalLayerLow;
            return obj;
        }

        /// <summary>
        /// Same as CreateNewSignal but with an empty file name mask and zero points before the
        /// first store.
        /// </summary>
        public static SignalFreeTime CreateNewSignalMemoryBased(string name,  string group, double sensorMin, double sensorMax)
        {
            SignalFreeTime obj = new SignalFreeTime(name, group, "");
            obj.InitNewSignal(sensorMin, sensorMax, 0);
            obj._MyLowIndexer = obj._indexers[0] as SignalLayerLow;
            return obj;
        }

        /// <summary>
        /// NaN sensor bounds are passed when the caller has none.
        /// </summary>
        public static SignalFreeTime CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
        {
            return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }

        public static SignalFreeTime CreateNewSignalMemoryBased(string name, string group)
        {
            return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
        }

        #endregion constructors


        #region public properties

        /// <summary>
        /// Adds the Memory flag to the base type when the signal is memory based.
        /// </summary>
        public override SignalType Type
        {
            get
            {
                SignalType  res = SignalType.FreeTimeSingleValueWithProbRanges;
                if (IsMemoryBased)
                {
                    res = res | SignalType.Memory;
                }
                return res;
            }
        }
        #endregion


        #region public methods
        /// <summary>
        /// Returns false with a NaN sample only when there are no layers; otherwise returns
        /// _LastAddedPoint, whose Time is still NegativeInfinity if nothing was added since
        /// construction or Clear.
        /// </summary>
        public bool TryGetLastSample(out DataSample sample)
        {
            if (_indexers.Count == 0)
            {
                sample = new DataSample(double.NaN, float.NaN);
                return false;
            }
            else
            {
                sample = _LastAddedPoint;
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Recomputes _dataRect over the whole series from the top layer, then checks that the
        /// first and last raw sample times are finite and that every summary layer spans exactly
        /// the same first and last time. Any mismatch throws FileLoadException, which is turned
        /// into a read fault and a false result.
        /// </summary>
        protected override bool UpdateBoundsInfo()
        {
            bool tellAboutFileDamage = false;
            bool success = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                try
                {
                    // Keeps mapped file pages from being unloaded while layers are read; always
                    // undone in finally.
                    FileMapperCache.Inst.LockPageUnload();
                    bool invalidDataRect = false;

                    // Infinite fuzzy bounds select the entire series.
                    FuzzyPoint fuzzyPointLeft = new FuzzyPoint(double.NegativeInfinity);
                    FuzzyPoint fuzzyPointRight = new FuzzyPoint(double.PositiveInfinity);


                    DataRange allData = _indexers[_indexers.Count - 1].CreateDataRange(ref fuzzyPointLeft, ref fuzzyPointRight,
                                                        _indexers, out invalidDataRect);

                    // An unusable range yields an all-zero rectangle and still counts as success.
                    if (invalidDataRect)
                    {
                        _dataRect = new RectD(0.0, 0.0, 0.0, 0.0);
                    }
                    else
                    {
                        _dataRect = new RectD(allData.MinTime, allData.MaxTime,
                                                        allData.MinSample.Value, allData.MaxSample.Value);

                        SignalLayerLow ind = _GetMyLowIndexer();

                        double t1 = ind.GetSample(0).Time;
                        double t2 = ind.GetSample(ind.FullPointsCnt - 1).Time;
                        if (double.IsNaN(t1) || double.IsInfinity(t1) ||
                            double.IsNaN(t2) || double.IsInfinity(t2))
                            throw new System.IO.FileLoadException();
                        // Starts at 1 because entry 0 is the raw layer; each summary layer's first
                        // range must start at t1 and its last range must end at t2.
                        for (int i = 1; i < _indexers.Count; i++)
                        {
                            SignalLayerProbValIndexer prbInd = _indexers[i] as SignalLayerProbValIndexer;
                            if (t1 != prbInd.GetRangeX(0).MinTime ||
                                t2 != prbInd.GetRangeX(prbInd.ThisIndexerPointsCnt - 1).MaxTime)
                            {
                                throw new System.IO.FileLoadException();
                            }
                        }


                    }
                    return true;
                }
                catch
                {
                    // The event is wanted only on the change from no fault to fault, so repeated
                    // failures report once.
                    tellAboutFileDamage = !_fileReadFault;
                    _fileReadFault = true;
                    success = false;
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            // Raised after the write lock is released so handlers do not run under the lock.
            if (tellAboutFileDamage)
            {
                _RaiseFileReadFault();
            }
            return success;
        }


        /// <summary>
        /// Resets _LastAddedPoint so the next AddSamples accepts any time, then clears base without
        /// notification so that at most one data-changed event is raised, outside the lock.
        /// </summary>
        public override bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
        {
            bool  success = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                _LastAddedPoint.Value = float.NaN;
                _LastAddedPoint.Time = double.NegativeInfinity;
                success = base.Clear(sensorMin, sensorMax, false);
            }
            if (notifyDataChanged)
            {
                _RaiseDataChanged();
            }
            return success;
        }


        /// <summary>
        /// Fills data with one GraphSampleProb per drawn pixel plus edge points. Early exits return
        /// true, but res is still false there, so finally shrinks data to zero length; a read fault
        /// or an abort returns false with an empty array as well.
        /// </summary>
        public bool GetGraphData(Axis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
        {
            bool tellAboutFileDamage = false;
            bool  res = false;
            
            try
            {
                int pixelCnt = xAxis.Length;
                // Room for about two entries per pixel, since gap and edge points are added
                // alongside ranges.
                List<GraphSampleProb> list = new List<GraphSampleProb>(pixelCnt * 2);
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (_disposed)
                    {
                        return true;
                    }
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || pixelCnt == 0)
                    {
                        return true;
                    }
                    if (_indexers.Count <= 0)
                    {
                        return true;
                    }
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        _InternalGetGraphData(xAxis, asyncAbort, ref list);
                        res = true;
                    }
                    catch
                    {
                        tellAboutFileDamage = !_fileReadFault;
                        _fileReadFault = true;
                        res = false;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();


                    // An abort during the walk discards the result even if no exception occurred.
                    res = res && !asyncAbort.Aborted;

                    if (res)
                    {
                        Array.Resize<GraphSampleProb>(ref data, list.Count);
                        list.CopyTo(data, 0);
                        // Transform is applied to the copied array, not to the working list.
                        Transform.ListTransform(data);
                    }
                }
            }
            finally
            {
                if (!res)
                {
                    Array.Resize<GraphSampleProb>(ref data, 0);
                }
                if (tellAboutFileDamage)
                {
                    _RaiseFileReadFault();
                }
            }
            return res;
        }

        /// <summary>
        /// Same flow as the GraphSampleProb overload, but each probability sample is reduced to its
        /// screen x and min/max points, dropping the average and the range flag. Early exits also
        /// return true with data emptied by finally.
        /// </summary>
        public override bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            bool tellAboutFileDamage = false;
            bool res = false;
            try
            {
                int pixelCnt = xAxis.Length;
                List<GraphSample> list = new List<GraphSample>(pixelCnt * 2);
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (_disposed)
                    {
                        return true;
                    }
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue || pixelCnt == 0)
                    {
                        return true;
                    }
                    if (_indexers.Count <= 0)
                    {
                        return true;
                    }
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        List<GraphSampleProb>  interrSamples = new List<GraphSampleProb>(xAxis.Length + 2);

                        _InternalGetGraphData(xAxis, asyncAbort, ref interrSamples);

                        // After an abort the list is emptied; res is then set to false below
                        // anyway.
                        if (interrSamples == null || interrSamples.Count == 0 || asyncAbort.Aborted)
                        {
                            list.Clear();
                        }
                        else
                        {
                            // Grows capacity once instead of in steps while copying.
                            if (list.Capacity < interrSamples.Count)
                            {
                                list.Capacity = interrSamples.Count;
                            }
                            list.Clear();
                            foreach(GraphSampleProb sp in interrSamples)
                            {
                                list.Add(new GraphSample(sp.ScreenPosX, sp.MinPoint, sp.MaxPoint));
                            }
                        }

                        res = true;
                    }
                    catch
                    {
                        tellAboutFileDamage = !_fileReadFault;
                        _fileReadFault = true;
                        res = false;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();


                    res = res && !asyncAbort.Aborted;

                    if (res)
                    {
                        Array.Resize<GraphSample>(ref data, list.Count);
                        list.CopyTo(data, 0);
                        Transform.ListTransform(data);
                    }
                }
            }
            finally
            {
                if (!res)
                {
                    Array.Resize<GraphSample>(ref data, 0);
                }
                if (tellAboutFileDamage)
                {
                    _RaiseFileReadFault();
                }
            }
            return res;

        }

        /// <summary>
        /// Walks pixel columns 0 to Length-1; column i covers axis values from ScreenToValue(i) to
        /// ScreenToValue(i+1), each edge given a fuzzy tolerance of a third of a pixel. For each
        /// column the top layer returns the range of points inside it, starting at index left, and
        /// advances left past them. Extra single points are inserted before the view, around
        /// skipped columns and after the view so lines join the real neighbouring samples instead
        /// of range centres.
        /// </summary>
        internal void _InternalGetGraphData(Axis xAxis, AbortFlag  asyncAbort, ref List<GraphSampleProb> data_samples)
        {
            // Samples are displayed shifted by this offset, so axis values are converted back to
            // signal time by subtracting it and sample times are shifted forward when emitted.
            double addOffset = _xAxisAdditionalOffset;
            SignalLayerLow ind = _GetMyLowIndexer();
            SignalLayerFreeTime lrProbInd = _indexers[_indexers.Count - 1] as SignalLayerFreeTime;
            double valLeft = xAxis.MinValue - addOffset;
            double valRight = xAxis.MaxValue;
            // Index where the visible window starts; everything before it is off screen to the
            // left.
            long left = lrProbInd.FindPointIndexByTime(valLeft);
            if (asyncAbort.Aborted)
            {
                return;
            }
            DataSample s;
            // The point just before the window is emitted so the line can enter from the left; its
            // x is clamped at -32768 to stay in int range even when far off screen.
            if (left > 0)
            {
                s = ind.GetSample(left - 1);
            }
            else
            {
                s = DataSample.Discontinuity;
            }
            bool lastrngPntWasDiscontinuity = s.IsDiscontinuity;
            bool lastrngPntWasNormalPoint = !lastrngPntWasDiscontinuity;
            if (lastrngPntWasNormalPoint)
            {
                int scrX = (int)Math.Max(-32768.0, Math.Floor(xAxis.ValueToScreen(s.Time + addOffset)));
                data_samples.Add(new GraphSampleProb(scrX, new PointD(s.Time + addOffset, s.Value), new PointD(s.Time + addOffset, s.Value), s.Value, false));
            }
            FuzzyPoint pntLeft, pntRight;
            pntLeft.Value = xAxis.ScreenToValue(0) - addOffset;
            pntLeft.FuzzyMin = xAxis.ScreenToValue(-1.0 / 3.0) - addOffset;
            pntLeft.FuzzyMax = xAxis.ScreenToValue(1.0 / 3.0) - addOffset;
            // Number of points in the previous range; starting at 1 means no extra point is
            // emitted before the first range.
            long prevRngRightIndx = 1;
            for (int i = 0; i < xAxis.Length; i++)
            {
                long rngLeftIndx = left;
                // No points left, so further columns would be empty.
                if (rngLeftIndx >= ind.FullPointsCnt) 
                    break;
                double valRight2 = xAxis.ScreenToValue(i + 1) - addOffset;
                pntRight.Value = valRight2;
                pntRight.FuzzyMin = xAxis.ScreenToValue(i + 1 - 1.0 / 3.0) - addOffset;
                pntRight.FuzzyMax = xAxis.ScreenToValue(i + 1 + 1.0 / 3.0) - addOffset; ;
                bool skipped;
                DataRangeProb rng = lrProbInd.CreateDataRangeProb(ref pntLeft, ref pntRight, _indexers,
                         rngLeftIndx, out left, out skipped);
                if (asyncAbort.Aborted)
                {
                    return;
                }
                // No points in this column: mark a gap and move the left edge on to the next
                // column.
                if (skipped)
                {
                    lastrngPntWasNormalPoint = false;
                    pntLeft = pntRight;
                    valLeft = valRight2;
                    continue;
                }
                // A discontinuity range resets the previous-range count so no join point is
                // emitted after it.
                if (rng.IsDiscontinuity)
                {
                    prevRngRightIndx = 0;
                    lastrngPntWasNormalPoint = false;
                    lastrngPntWasDiscontinuity = true;
                    pntLeft = pntRight;
                    valLeft = valRight2;
                    continue;
                }
                // This range follows a gap or discontinuity and is not the first point of the
                // series.
                if (!lastrngPntWasNormalPoint && rngLeftIndx > 0)
                {
                    if (lastrngPntWasDiscontinuity)
                    {
                        // A discontinuity marker is placed midway between this column and the last
                        // emitted x; last x 10 and i 14 give 12.
                        int scrX = i;
                        if (data_samples.Count > 0)
                        {
                            scrX = (scrX + data_samples[data_samples.Count - 1].ScreenPosX) / 2;
                        }
                        data_samples.Add(GraphSampleProb.Discontinuity(scrX));
                    }
                    else
                    {
                        // After skipped columns, if the previous range held more than one point,
                        // its true last sample is emitted at its own x so the line leaves from the
                        // real point; negative x is dropped.
                        if (data_samples.Count > 0 && prevRngRightIndx > 1)
                        {
                            s = ind.GetSample(rngLeftIndx - 1);
                            int scrX = (int)xAxis.ValueToScreenSaturated(s.Time + addOffset);
                            if (scrX >= 0)
                            {
                                data_samples.Add(new GraphSampleProb(scrX, new PointD(s.Time + addOffset, s.Value), new PointD(s.Time + addOffset, s.Value), s.Value, false));
                            }
                        }
                        // If this range holds more than one point, its first sample is emitted at
                        // column i before the range so the line arrives at the real point.
                        if (left > rngLeftIndx + 1)
                        {
                            s = ind.GetSample(rngLeftIndx);
                            data_samples.Add(new GraphSampleProb(i, new PointD(s.Time + addOffset, s.Value), new PointD(s.Time + addOffset, s.Value), s.Value, false));
                        }
                    }
                }
                // The range entry is marked as a range only when it covers more than one point
                // (left - rngLeftIndx > 1).
                data_samples.Add(new GraphSampleProb(i, new PointD(rng.MinSample.Time + addOffset, rng.MinSample.Value), new PointD(rng.MaxSample.Time + addOffset, rng.MaxSample.Value), rng.Average, left - rngLeftIndx > 1));
                lastrngPntWasNormalPoint = true;
                lastrngPntWasDiscontinuity = false;
                prevRngRightIndx = left - rngLeftIndx;
                pntLeft = pntRight;
                valLeft = valRight2;
            }

            // When the last emitted entry is a multi-point range, its true last sample is added at
            // its own x, if that x is positive, so the line ends on the real point.
            if (left > 0 && data_samples.Count > 0 && !lastrngPntWasDiscontinuity)
            {
                if (data_samples[data_samples.Count - 1].IsRange)
                {
                    s = ind.GetSample(left - 1);
                    int scrX = (int)xAxis.ValueToScreenSaturated(s.Time + addOffset);
                    if (scrX > 0)
                    {
                        data_samples.Add(new GraphSampleProb(scrX, new PointD(s.Time + addOffset, s.Value), new PointD(s.Time + addOffset, s.Value), s.Value, false));
                    }
                }
            }
            // If the walk ended in skipped columns, the next sample after the window is added, x
            // capped at int.MaxValue, so the line leaves toward the right.
            if (!lastrngPntWasNormalPoint && !lastrngPntWasDiscontinuity)
            {
                if (left < ind.FullPointsCnt)
                {
                    s = ind.GetSample(left);
                    int scrX = (int)Math.Min(2147483647.0, xAxis.ValueToScreen(s.Time + addOffset));
                    data_samples.Add(new GraphSampleProb(scrX, new PointD(s.Time + addOffset, s.Value), new PointD(s.Time + addOffset, s.Value), s.Value, false));
                }
            }
        }

        /// <summary>
        /// Returns count raw samples starting at index, with Transform and the time offset applied.
        /// An index below 0 or beyond PointsCnt gives an empty array and true; count is clipped to
        /// the end, so PointsCnt 100, index 95, count 10 reads 5 samples, and index 100 reads none.
        /// </summary>
        public override bool GetTableData(long index, int count, ref DataSample[] data)
        {
            bool res = true;
            bool tellAboutFileDamage = false;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                if (index < 0 || index > PointsCnt)
                {
                    Array.Resize<DataSample>(ref data, 0);
                    return true;
                }
                if (index + count > PointsCnt)
                {
                    count = (int)(PointsCnt - index);
                }
                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    // Table rows come straight from the raw layer, not from summaries.
                    res = res && (_indexers[0] as SignalLayerLow).GetTableData(index, count, ref data);
                }
                catch
                {
                    res = false;
                    tellAboutFileDamage = !_fileReadFault;
                    _fileReadFault = true;
                }
                FileMapperCache.Inst.UnlockPageUnload();
                if (res)
                {
                    if (!Transform.IsEmpty())
                    {
                        Transform.ListTransform(data);
                    }
                    // Shifts each time so table rows match the displayed axis.
                    if (_xAxisAdditionalOffset != 0.0)
                    {
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i].ShiftTime(_xAxisAdditionalOffset);
                        }
                    }
                }
            }
            if (tellAboutFileDamage)
            {
                _RaiseFileReadFault();
            }
            return res;
        }
        /// <summary>
        /// Reads the raw layer directly and adds the display offset to the time.
        /// </summary>
        public override double GetPointTime(long nIndex)
        {
            return _GetMyLowIndexer().GetSample(nIndex).Time + _xAxisAdditionalOffset;
        }

        /// <summary>
        /// Takes an x in display units and returns a point index: 0 at or before the data start,
        /// PointsCnt after the data end, otherwise the top layer's lookup. A read fault returns 0.
        /// </summary>
        public override long FindPointByX(double x)
        {
            bool tellAboutFileDamage = false;
            long pnt;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                // Converts display x back to signal time before comparing with _dataRect, which
                // holds signal times.
                x = x - _xAxisAdditionalOffset;
                if (x <= _dataRect.Left)
                    return 0;
                if (x > _dataRect.Right)
                    return PointsCnt;
                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    pnt = _indexers[_indexers.Count - 1].FindPointIndexByTime(x);
                }
                catch
                {
                    tellAboutFileDamage = !_fileReadFault;
                    _fileReadFault = true;
                    pnt = 0;
                }
                FileMapperCache.Inst.UnlockPageUnload();
            }
            if (tellAboutFileDamage)
            {
                _RaiseFileReadFault();
            }
            return pnt;
        }

        #region private methods

        /// <summary>
        /// Fills the cache on first use under a lock on this object, so concurrent first calls
        /// store the same layer.
        /// </summary>
        private SignalLayerLow _GetMyLowIndexer()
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
        /// Finds the min and max samples among count points from fromPoint, using the time of
        /// sample fromPoint as the left bound and the time of sample fromPoint+count as the right
        /// bound, or +infinity when that index is past the end. Returned samples carry the display
        /// offset.
        /// </summary>
        public  bool CreateDataRange(long fromPoint, long count, out DataSample minPoint, out DataSample maxPoint)
        {
            bool tellAboutFileDamage = false;
            bool invalidDataRect = false;
            minPoint = new DataSample();
            maxPoint = new DataSample();
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                if (_indexers.Count <= 0)
                {
                    return false;
                }
                long toPoint = fromPoint + count;
                double valLeft = _GetMyLowIndexer().GetSample(fromPoint).Time;
                double valRight = double.PositiveInfinity;
                if (toPoint < this.PointsCnt)
                {
                    valRight = _GetMyLowIndexer().GetSample(toPoint).Time;
                }

                FuzzyPoint fuzzyPointLeft = new FuzzyPoint(valLeft);
                FuzzyPoint fuzzyPointRight = new FuzzyPoint(valRight);

                AbortFlag abFlag = new AbortFlag();
                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    DataRange allData = _indexers[_indexers.Count - 1].CreateDataRange(ref fuzzyPointLeft, ref fuzzyPointRight,
                                                        _indexers, fromPoint, out toPoint, out invalidDataRect);
                    // From here the flag is inverted and means the range is valid; it becomes the
                    // return value, so true means minPoint and maxPoint were set.
                    invalidDataRect = !invalidDataRect;
                    if (invalidDataRect)
                    {
                        minPoint = allData.MinSample;
                        maxPoint = allData.MaxSample;
                        minPoint.ShiftTime(_xAxisAdditionalOffset);
                        maxPoint.ShiftTime(_xAxisAdditionalOffset);
                    }
                }
                catch
                {
                    tellAboutFileDamage = !_fileReadFault;
                    _fileReadFault = true;
                    invalidDataRect = false;
                }
                FileMapperCache.Inst.UnlockPageUnload();
            }
            if (tellAboutFileDamage)
            {
                _RaiseFileReadFault();
            }
            return invalidDataRect;
        }

        /// <summary>
        /// Wraps the sample in a fresh list because the list overload may remove items from the
        /// list it is given.
        /// </summary>
        public UInt32 AddSamples(DataSample sample)
        {
            List<DataSample> s = new List<DataSample>(1);
            s.Add(sample);
            return AddSamples(s);
        }

        /// <summary>
        /// Appends samples in time order and returns how many were stored. The caller's list is
        /// modified: every sample whose time is not later than the previous accepted one is
        /// removed. For a last time of 5 and input times [3, 6, 4, 7], 3 and 4 are removed, 6 and 7
        /// are kept, and 2 is returned.
        /// </summary>
        public UInt32 AddSamples(List<DataSample> samples)
        {
            if (samples.Count == 0)
            {
                return 0;
            }
            UInt32  pntsCnt = 0;
            bool tellAboutWriteFault = false;
            bool tellAboutWriteRestored = false;
            bool tellAboutReadFault = false;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                if (_disposed)
                {
                    return 0;
                }
                // Quick exit when both the first and last sample are not newer than the last
                // accepted point.
                if (samples[samples.Count - 1].Time <= _LastAddedPoint.Time &&
                    samples[0].Time <= _LastAddedPoint.Time)
                    return 0;

                // With an empty series the value bounds start as NaN, so the first real value sets
                // both.
                if (_indexers[0].FullPointsCnt == 0)
                {
                    _dataRect.Top = double.NaN;
                    _dataRect.Bottom = double.NaN;
                }
                for (int i = 0; i < samples.Count; i++)
                {
                    // Removes the run of stale samples up to the next newer one; samples[i] is
                    // then that newer sample and is accepted below. If the run reaches the end,
                    // the loop stops.
                    if (samples[i].Time <= _LastAddedPoint.Time)
                    {
                        int ie = i + 1;
                        for(; ie < samples.Count; ++ie)
                        {
                            if (samples[ie].Time > _LastAddedPoint.Time)
                            {
                                break;
                            }
                        }
                        samples.RemoveRange(i,ie - i);
                        if (samples.Count == i)
                        {
                            break;
                        }
                    }
                    // Updating after each accepted sample makes later samples compare against the
                    // newest kept time, enforcing strict increase within the batch.
                    _LastAddedPoint = samples[i];
                    // Discontinuity markers do not move the value bounds; Top tracks the maximum
                    // value and Bottom the minimum.
                    if (!_LastAddedPoint.IsDiscontinuity)
                    {
                        if (double.IsNaN(_dataRect.Top) || _LastAddedPoint.Value > _dataRect.Top)
                        {
                            _dataRect.Top = _LastAddedPoint.Value;
                        }
                        if (double.IsNaN(_dataRect.Bottom) || _LastAddedPoint.Value < _dataRect.Bottom)
                        {
                            _dataRect.Bottom = _LastAddedPoint.Value;
                        }
                    }
                }
                if (samples.Count == 0)
                    return 0;
                // For an empty series the time span starts at the first sample kept.
                if (_indexers[0].FullPointsCnt == 0)
                {
                    _dataRect.Right = _dataRect.Left = samples[0].Time;
                }

                try
                {
                    // A false return from the raw layer marks a write fault once; a later success
                    // after a fault clears it and asks for a restored event. The right edge and
                    // count are still updated on a write fault.
                    if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSample(samples), _indexers))
                    {
                        if (!_fileWriteFault)
                        {
                            _fileWriteFault = true;
                            tellAboutWriteFault = true;
                        }
                    }
                    else
                    {
                        if (_fileWriteFault)
                        {
                            _fileWriteFault = false;
                            tellAboutWriteRestored = true;
                        }
                    }
                    _dataRect.Right = _LastAddedPoint.Time;
                    pntsCnt += (UInt32)samples.Count;
                }
                catch
                {
                    tellAboutReadFault = !_fileReadFault;
                    _fileReadFault = true;
                }
            }
            // Data-changed is raised on every call that gets this far, including one that faulted,
            // and only after the write lock is released.
            _RaiseDataChanged();
            if (tellAboutReadFault)
            {
                _RaiseFileReadFault();
            }
            if (tellAboutWriteFault)
            {
                _RaiseFileWriteFault();
            }
            else if (tellAboutWriteRestored)
            {
                _RaiseFileWriteRestored();
            }
            return pntsCnt;
        }

        /// <summary>
        /// Progress callback; returning false stops verification early.
        /// </summary>
        public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);

        /// <summary>
        /// Rereads every raw sample, checks that times are finite and strictly increasing, and
        /// rebuilds each summary level's ranges to compare with what the layers store; any
        /// difference throws with the point number. GetIndexCompression is taken as the number of
        /// lower entries per entry above. Every 1,000,000 points the page lock is briefly released
        /// and the callback is asked whether to go on.
        /// </summary>
        public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
        {
            SignalLayerLow ind = _GetMyLowIndexer();
            // Slot 0 stays null; slot k holds summary layer k, and verData[k-1] is compared with
            // it.
            SignalLayerIndexer[] indexers = new SignalLayerIndexer[_indexers.Count];

            for (int i = 1; i < _indexers.Count; ++i)
            {
                indexers[i] = _indexers[i] as SignalLayerIndexer;
            }
            DataRange[] verData = new DataRange[_indexers.Count];
            for (int i = 0; i < _indexers.Count; ++i)
            {
                verData[i] = DataRange.CreateNaN();
            }
            long ptNum = 0;
            // Starting at -1 means the first sample's time must be above -1 to pass the
            // strict-increase check.
            double maxTime = -1;
            verData[0] = DataRange.CreateNaN();
            bool tellAboutFileDamage = false;
            try
            {
                long pointsToVerify = Math.Min(1000000, (long)ind.FullPointsCnt);
                FileMapperCache.Inst.LockPageUnload();
                while (ptNum < (long)ind.FullPointsCnt)
                {
                    // Releasing and re-taking the page lock lets the cache unload pages between
                    // chunks of a long scan.
                    if (ptNum >= pointsToVerify)
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                        FileMapperCache.Inst.LockPageUnload();
                        pointsToVerify = Math.Min(pointsToVerify + 1000000, (long)ind.FullPointsCnt);
                        if (progressFunc != null)
                        {
                            if (!progressFunc(ptNum))
                            {
                                return;
                            }
                        }
                    }
                    // Reads one block of raw samples, as many as one entry of the first summary
                    // layer covers, or up to the end of the data.
                    for (long i = 0; i < (long)ind.GetIndexCompression(); ++i)
                    {
                        DataSample smpl = ind.GetSample(ptNum);
                        if (double.IsNaN(smpl.Time) || double.IsInfinity(smpl.Time) ||
                            smpl.Time <= maxTime)
                        {
                            throw new Exception(String.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), ptNum));
                        }
                        maxTime = smpl.Time;
                        verData[0].Union(ref smpl);
                        ++ptNum;
                        if (ptNum >= ind.FullPointsCnt)
                        {
                            break;
                        }
                    }
                    // Number of the block just finished; with a compression of 4 and ptNum 8 this
                    // is block 1.
                    long curIndexerNo = (ptNum - 1) / (long)ind.GetIndexCompression();
                    int iind = 0;
                    // Climbs the levels: compares the finished entry with the stored one, folds it
                    // into the level above, and stops unless that entry was the last child of its
                    // parent. At the end of the data it climbs all levels so partial last entries
                    // are checked too.
                    while (iind + 1 < indexers.Length)
                    {
                        DataRange t = indexers[iind + 1].GetRangeX(curIndexerNo);
                        if (t.MaxTime != verData[iind].MaxTime || t.MinTime != verData[iind].MinTime ||
                            t.MaxSample.Time != verData[iind].MaxSample.Time ||
                            t.MaxSample.Value != verData[iind].MaxSample.Value ||
                            t.MinSample.Time != verData[iind].MinSample.Time ||
                            t.MinSample.Value != verData[iind].MinSample.Value)
                        {
                            throw new Exception(String.Format(LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), ptNum));
                        }
                        verData[iind + 1].Union(ref t);

                        if (ptNum < ind.FullPointsCnt && ((curIndexerNo + 1) % (long)indexers[iind + 1].GetIndexCompression()) != 0)
                        {
                            break;
                        }
                        ++iind;
                        curIndexerNo = curIndexerNo / (long)indexers[iind].GetIndexCompression();
                    }
                    // Levels whose entries were completed and compared start accumulating afresh.
                    while (iind >= 0)
                    {
                        verData[iind] = DataRange.CreateNaN();
                        --iind;
                    }
                }
            }
            catch
            {
                // The fault is recorded and reported once, in finally, and the exception still
                // reaches the caller.
                tellAboutFileDamage = !_fileReadFault;
                _fileReadFault = true;
                throw;
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();
                if (tellAboutFileDamage)
                {
                    _RaiseFileReadFault();
                }
            }
        }

        /// <summary>
        /// Restores a signal from a stored file into this empty signal, reading points in batches
        /// of 100,000 and appending each batch with AddSamples. logLine reports header damage and
        /// how the restored count differs from the count declared in the file. On any failure all
        /// layers are disposed, their files deleted, and the exception rethrown.
        /// </summary>
        public override void ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate RestoreProgressUpdate, out string logLine)
        {
            if (PointsCnt > 0)
            {
                logLine = LocalizableResources.GetString("Sig_RstrErr_InvalidDestSignal");
                throw new Exception(logLine);
            }

            logLine = "";
            bool badData = false;
            long pntsProcessed = 0;
            long updateProgressLevel = 0;
            long discontSkipped = 0;
            FileMapperStorage_DataSample inMap = null;
            bool lockedFileMapper = false;
            try
            {
                // Each {0} placeholder in the mask gets a literal 0 prefixed before the storage is
                // opened.
                sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");
                long declaredFullPointsCnt;
                long actualFullPointsCnt;
                byte[] stgHeader;
                inMap = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.OpenStorageForRestore(sourcePathAndFileMask, out declaredFullPointsCnt, out actualFullPointsCnt, out stgHeader);
                int offs = 0;
                // Header damage is logged but does not stop the import; zero declared points only
                // marks the data as bad.
                if (!ApplyStoredConfig(stgHeader, ref offs) ||
                    offs != stgHeader.Length || declaredFullPointsCnt == 0)
                {
                    logLine = String.Format(LocalizableResources.GetString("Sig_RstrErr_HeaderDamaged"), this.Name);
                }
                if (declaredFullPointsCnt == 0)
                {
                    badData = true;
                }
                if (actualFullPointsCnt > 0)
                {
                    long lastVisited = 0;
                    const long cnt = 100000;
                    List<DataSample> tmpList = new List<DataSample>((int)cnt);
                    FileMapperCache.Inst.LockPageUnload();
                    lockedFileMapper = true;
                    FileMapperStorage<DataSample, FileMapperStorage_DataSample>.PointerInFile pntItr = inMap.GetPointIterator(0);
                    while (lastVisited < actualFullPointsCnt)
                    {
                        // The page lock is released before each AddSamples call, so the iterator
                        // must refresh its pointer after re-locking in case the cache moved pages.
                        if (!lockedFileMapper)
                        {
                            FileMapperCache.Inst.LockPageUnload();
                            lockedFileMapper = true;
                            pntItr.UpdatePointerAfterCacheOptimize();
                        }
                        long curCnt = Math.Min(cnt, actualFullPointsCnt - lastVisited);
                        tmpList.Clear();
                        DataSample aPoint = new DataSample();
                        Exception ex = null;
                        try
                        {
                            for (long i = 0; i < curCnt; i++)
                            {
                                // A point that cannot be read or a failed move ends the data
                                // early; actualFullPointsCnt is cut to the points visited.
                                if (!pntItr.GetCurPoint(ref aPoint))
                                {
                                    actualFullPointsCnt = lastVisited;
                                    break;
                                }
                                // A record with zero time and zero value is not imported; it is
                                // counted in discontSkipped and the loop bounds are adjusted so
                                // reading continues past it.
                                if (aPoint.Time == 0.0 && (float)aPoint.Value == 0)
                                {
                                    discontSkipped++;
                                    --i;
                                    ++curCnt;
                                }
                                else
                                {
                                    tmpList.Add(aPoint);
                                }
                                ++lastVisited;
                                if (!pntItr.MoveNext())
                                {
                                    actualFullPointsCnt = lastVisited;
                                    break;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            ex = exc;
                        }
                        FileMapperCache.Inst.UnlockPageUnload();
                        lockedFileMapper = false;
                        // Fewer points stored than expected, such as out-of-order ones dropped by
                        // AddSamples, marks the data as bad.
                        if ((ulong)AddSamples(tmpList) != (ulong)curCnt)
                        {
                            badData = true;
                        }
                        // Progress is reported in bytes read, the visited point count times the
                        // size of one sample.
                        pntsProcessed = lastVisited * DataSample.SizeOfStatic();
                        if ((pntsProcessed - updateProgressLevel) > 2000000)
                        {
                            if (RestoreProgressUpdate != null)
                            {
                                RestoreProgressUpdate(pntsProcessed);
                            }
                        }
                        if (ex != null)
                        {
                            throw ex;
                        }
                    }
                }
                if (PointsCnt == 0 && !allowEmptyFile)
                {
                    throw new Exception(LocalizableResources.GetString("Sig_RstrErr_EmptySignalFile"));
                }
                // The log explains a restore with bad data or a count mismatch; declared 1000 and
                // restored 990 reports 10 points that could not be restored.
                if (badData || declaredFullPointsCnt != PointsCnt)
                {
                    if (logLine.Length > 0)
                    {
                        logLine = logLine + "\r\n";
                    }
                    logLine = logLine + String.Format(LocalizableResources.GetString("Sig_RstrInf_SignalRestored"), Name);
                    if (declaredFullPointsCnt == 0)
                    {
                        declaredFullPointsCnt = actualFullPointsCnt;
                    }
                    if (declaredFullPointsCnt != PointsCnt)
                    {
                        if (declaredFullPointsCnt > PointsCnt)
                        {
                            logLine = logLine + "(" + String.Format(LocalizableResources.GetString("Sig_RstrInf_NotRestorablePointsInfo"), declaredFullPointsCnt - PointsCnt) + ")";
                        }
                        else
                        {
                            logLine = logLine + "(" + String.Format(LocalizableResources.GetString("Sig_RstrInf_AdditionalRestoredPointsInfo"), PointsCnt - declaredFullPointsCnt) + ")";
                        }
                    }
                }
            }
            catch
            {
                // The file list is taken before the layers are disposed and cleared, so their
                // files can still be deleted; delete errors are ignored.
                List<string> savedUsedFiles = UsedFiles;
                using (new SetLockRW(_locker, SetLockRW.Access.Write))
                {
                    foreach (SignalLayerFreeTime indexer in _indexers)
                    {
                        indexer.Dispose();
                    }
                    _indexers.Clear();
                }
                foreach (string fileToDel in savedUsedFiles)
                {
                    try
                    {
                        File.Delete(fileToDel);
                    }
                    catch { }
                }
                throw;
            }
            finally
            {
                // Releases the page lock if an exception left it held, and always closes the
                // source storage.
                if (lockedFileMapper)
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
                lockedFileMapper = false;
                if (inMap != null)
                {
                    inMap.Dispose();
                }
            }
        }
    }

}
