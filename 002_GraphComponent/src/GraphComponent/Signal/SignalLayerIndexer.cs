/*
 * Maintains one upper summary level of a free-time signal: each stored DataRange condenses up to
 * 20 consecutive points of the level below, so each entry at level n covers 20^n raw samples. New
 * data enters through AddSamples, which first fills the partly used last range, then packs the
 * rest into 20-point ranges and pushes them to the next level up, creating that level once this
 * one reaches 20,000 entries. Edits to the newest point travel the same way through
 * ModifyLastSample. Queries go the other way: CreateDataRange and FindPointIndexByTime use whole
 * coarse ranges where they can, and descend through the shared Indexers list to resolve the partly
 * covered edges.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using GraphComponent.Logging;
using System.Windows.Forms;

namespace GraphComponent.Signal
{
    public class SignalLayerIndexer : SignalLayerFreeTime
    {
        readonly FileMapperStorage_DataRange _storage;
        readonly SignalLayerFreeTime _prevLevelIndexer;
        /// <summary>
        /// Number of lower-level points already folded into the last stored range, from 0 to 19; 0
        /// means the last range is full or none exists, so the next point starts a new range.
        /// </summary>
        int LastPointCompress;

        protected override FileMapperStorage _Storage { get { return _storage; } }

        /// <summary>
        /// The level index is one above previousIndexer; reason decides whether storage lives in
        /// memory, is a newly created mapped file, or is an existing file opened for writing or
        /// reading.
        /// </summary>
        internal SignalLayerIndexer(string FileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, previousIndexer.ThisIndexerIndex + 1, pointsCntBeforeFirstStore, errReger)
        {
            _prevLevelIndexer = previousIndexer;

            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.CreateNewMemoryStorage();
            }
            else
            {
                // Inserts this level's index before the placeholder so each level gets its own
                // file; e.g. mask "sig{0}" at level 2 becomes "sig2{0}".
                string FileName = this.FileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
                SignalType signalType = SignalType.FreeTime | SignalType.SingleValues | SignalType.UpperIndexer;
                if (reason == LoadReason.CreateNew)
                {
                    Exception CreateException;
                    _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.CreateNewFileMappingStorage(FileName, signalType, pointsCntBeforeFirstStore, out CreateException);
                    // A creation failure is handed to the registrator rather than thrown, and is
                    // not reported when there is no registrator.
                    if (CreateException != null && errReger != null)
                        errReger.RaiseFileAccessError(this, CreateException);
                }
                else if (reason == LoadReason.OpenWrite)
                {
                    _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.OpenMappingStorage(FileName, true, signalType, pointsCntBeforeFirstStore);
                }
                else if (reason == LoadReason.OpenRead)
                {
                    // Read-only opening passes 0 as the points-before-first-store count.
                    _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.OpenMappingStorage(FileName, false, signalType, 0);
                }
            }

            // Only reopened files are checked; new storages start empty and are filled through
            // AddSamples.
            if (reason == LoadReason.OpenRead || reason == LoadReason.OpenWrite)
            {
                // An opened file must hold exactly ceil(lower count / 20) ranges, or loading
                // aborts; e.g. 45 lower points give 2 full ranges plus one holding 5, so
                // LastPointCompress is 5 and 3 ranges are expected.
                LastPointCompress = (int)(previousIndexer.ThisIndexerPointsCnt % 20);
                long fullnPointsCnt = previousIndexer.ThisIndexerPointsCnt / 20;
                if (LastPointCompress > 0)
                    fullnPointsCnt++;

                if (fullnPointsCnt != ThisIndexerPointsCnt)
                {
                    throw new InvalidOperationException(LocalizableResources.GetString("Sig_Err_IndexerLoadFailed"));
                }
            }

            // Header requests and access errors from storage are routed to the base-class
            // handlers.
            _storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            _storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
        }

        /// <summary>
        /// Reports the raw-sample count of the bottom level by delegating down the chain.
        /// </summary>
        public override long FullPointsCnt { get { return _prevLevelIndexer.FullPointsCnt; } }

        /// <summary>
        /// Folds incoming lower-level points into this level and forwards the new ranges upward;
        /// the result is false if any storage write along the chain failed.
        /// </summary>
        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> Indexers)
        {
            int nUseSamples = 0;

            // First tops up the partly filled last range, so that ranges stay aligned to 20-point
            // boundaries of the level below.
            if (LastPointCompress > 0)
            {
                nUseSamples = (int)(20 - LastPointCompress);
                nUseSamples = Math.Min(nUseSamples, samples.PointsCnt);
                // e.g. LastPointCompress 15 and 10 new points: 5 are merged into the last range,
                // which becomes full, and the other 5 start a new range below.
                DataRange lastSample = samples.GetRange(0, nUseSamples);
                this.ModifyLastSample(lastSample, Indexers);
                // If the packet cannot fill the range, nothing new is stored; e.g. with 5 already
                // present, 10 arriving points leave LastPointCompress at 15.
                if (nUseSamples + LastPointCompress < 20)
                {
                    LastPointCompress += nUseSamples;
                    return true;
                }
                else
                    LastPointCompress = 0;
            }

            // Every point went into the existing last range.
            if (nUseSamples == samples.PointsCnt)
                return true;

            List<DataRange> Values = new List<DataRange>(samples.PointsCnt / 20 + 1);
            // Cuts the remaining points into chunks of 20. Only the final chunk can be shorter,
            // and its size becomes the new LastPointCompress; e.g. 45 points give 20, 20 and 5,
            // leaving 5.
            while (nUseSamples < samples.PointsCnt)
            {
                int nAddedSamples = Math.Min(20, samples.PointsCnt - nUseSamples);
                DataRange range = samples.GetRange(nUseSamples, nAddedSamples);
                Values.Add(range);
                nUseSamples += nAddedSamples;
                LastPointCompress = (LastPointCompress + nAddedSamples) % 20;
            }

            bool retVal = _storage.AddPoints(Values);

            // The next level receives exactly the ranges just stored, as its own input.
            if (Indexers.Count > ThisIndexerIndex + 1)
            {
                retVal &= Indexers[ThisIndexerIndex + 1].AddSamples(new DataPacket_DataRange(Values), Indexers);
                return retVal;
            }
            //Indexer of such level was not created, lets check if we need to create this indexer?
            else if (_storage.PointsCnt >= 20 * 1000)
            {
                List<DataRange> ranges = new List<DataRange>((int)_storage.PointsCnt);
                // The new level must be seeded with every range, so the ranges stored before this
                // call are read back and the just-added Values are appended after them.
                int cnt = (int)_storage.PointsCnt - Values.Count;
                if (cnt > 0)
                {
                    FileMapperCache.Inst.LockPageUnload(); //Do not allow page unload - we do not need many threads to do IO operations
                    try
                    {
                        var It = _storage.GetPointIterator(0);
                        DataRange v = new DataRange();
                        if (!It.GetCurPoint(ref v))
                            throw new FileLoadException();

                        ranges.Add(v);
                        for (int i = 1; i < cnt; i++)
                        {
                            if (!It.GetNextPoint(ref v))
                                throw new FileLoadException();
                            ranges.Add(v);
                        }
                    }
                    finally
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                    }
                }

                ranges.AddRange(Values);

                //OK. We require new level indexer to be created.
                SignalLayerIndexer newIndexer;
                // The new level uses the same storage kind as this one, and its store threshold is
                // divided by 20 like its point count.
                if (_storage.CurMode == FileMapperStorage.StorageMode.MemoryBased)
                {
                    newIndexer = new SignalLayerIndexer("", this, LoadReason.CreateMemoryBased, 0, this._fileAccessErrRegistrator);
                }
                else
                {
                    newIndexer = new SignalLayerIndexer(FileNameMask, this, LoadReason.CreateNew, this._PointsCntBeforeFirstStore / 20, this._fileAccessErrRegistrator);
                }
                Indexers.Add(newIndexer);
                retVal &= newIndexer.AddSamples(new DataPacket_DataRange(ranges), Indexers);
            }

            return retVal;
        }

        /// <summary>
        /// Merges a revised newest lower-level point into the last stored range: MaxTime moves to
        /// its end and the min/max extremes are widened. The same revised point, not the merged
        /// range, is then passed upward so each higher level merges it into its own last range.
        /// </summary>
        internal override void ModifyLastSample(DataRange NewLastSample, List<SignalLayerFreeTime> Indexers)
        {
            byte[] OriginalLastRangeBytes = _storage.GetLastPoint();
            DataRange OriginalLastRange = new DataRange(OriginalLastRangeBytes, 0);
            //correct maxTime by new data
            OriginalLastRange.MaxTime = NewLastSample.MaxTime;
            //add samples to indexer - correct min\max if any
            if (Double.IsNaN(OriginalLastRange.MinSample.Value))
            {
                OriginalLastRange.MinSample.Value = NewLastSample.MinSample.Value;
                OriginalLastRange.MinSample.Time = NewLastSample.MinSample.Time;
                OriginalLastRange.MaxSample.Value = NewLastSample.MaxSample.Value;
                OriginalLastRange.MaxSample.Time = NewLastSample.MaxSample.Time;
            }
            else if (!Double.IsNaN(NewLastSample.MinSample.Value))
            {
                if (OriginalLastRange.MinSample.Value > NewLastSample.MinSample.Value)
                {
                    OriginalLastRange.MinSample.Value = NewLastSample.MinSample.Value;
                    OriginalLastRange.MinSample.Time = NewLastSample.MinSample.Time;
                }
                if (OriginalLastRange.MaxSample.Value < NewLastSample.MaxSample.Value)
                {
                    OriginalLastRange.MaxSample.Value = NewLastSample.MaxSample.Value;
                    OriginalLastRange.MaxSample.Time = NewLastSample.MaxSample.Time;
                }
            }
            //get back OriginalLastRangeBytes
            OriginalLastRange.GetAsByte(ref OriginalLastRangeBytes, 0);
            _storage.ModifyLastPoint(OriginalLastRangeBytes);

            if (Indexers.Count > ThisIndexerIndex + 1)
                Indexers[ThisIndexerIndex + 1].ModifyLastSample(NewLastSample, Indexers);
        }

        /// <summary>
        /// Reads the range at a position of this level; if the iterator finds no point, the default
        /// DataRange is returned.
        /// </summary>
        internal DataRange GetRangeX(long index)
        {
            var It = _storage.GetPointIterator(index);
            DataRange range = new DataRange();
            It.GetCurPoint(ref range);
            return range;
        }

        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
            long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            throw new Exception();
        }

        /// <summary>
        /// Computes min/max over the bottom-level samples with times from x_left up to x_right,
        /// starting at raw index LeftSearchIndex. Ranges fully inside the query are used whole, and
        /// only partly covered edges are resolved by recursing one level down. RightSearchIndex
        /// receives the raw index where a following search may start, and NoPointsFound tells
        /// whether the result holds any points.
        /// </summary>
        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
            long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;

            // Raw samples per range at this level, 20^ThisIndexerIndex: 20 at level 1 and 400 at
            // level 2.
            long ThisIndexerDegree = 20;
            for (int i = 1; i < ThisIndexerIndex; i++)
            {
                ThisIndexerDegree *= 20;
            }

            // e.g. at level 2, LeftSearchIndex 1000 gives 1000 / 400 = range 2.
            long rangeIndex = LeftSearchIndex / ThisIndexerDegree; //index of range, whose points we have to search

            if (rangeIndex >= ThisIndexerPointsCnt)
                return new DataRange();

            FileMapperCache.Inst.LockPageUnload(); //Do not allow page unload - we do not need many threads to do IO operations
            try
            {
                var It = _storage.GetPointIterator(rangeIndex);
                DataRange currentRange = new DataRange();
                if (!It.GetCurPoint(ref currentRange))
                    return new DataRange();

                if (x_right.Value < currentRange.MinTime) //we are lucky enough to return empty range
                {
                    return new DataRange();
                }

                if (x_left.FuzzyMin > currentRange.MaxTime) //we need range, lying further to the right
                {
                    do //search for the range with time, left to the left border
                    {
                        if (!It.GetNextPoint(ref currentRange))
                        {
                            RightSearchIndex = FullPointsCnt;
                            return new DataRange(); //such point is not exists
                        }
                    } while (x_left.Value > currentRange.MaxTime);
                    // The search start moves to the first raw sample of the range found, so the
                    // lower level does not rescan the skipped ranges.
                    LeftSearchIndex = It.CurIndex * ThisIndexerDegree;
                }

                if (currentRange.MaxTime >= x_right.Value) //we can use just this range
                    return Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);


                // From here the query runs past the end of the current range.
                DataRange resultRange = new DataRange();
                bool PointsCntFound = false;
                // The current range starts before the left border, so it cannot be taken whole;
                // the lower level computes the part from x_left up to where the next range begins.
                if (currentRange.MinTime < x_left.FuzzyMin)
                {
                    if (!It.GetNextPoint(ref currentRange)) //we are lucky enough
                    {
                        // No later range exists, so the lower level scans everything from x_left
                        // to the end of the data.
                        FuzzyPoint tmpX_right = new FuzzyPoint(double.PositiveInfinity);
                        resultRange = Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref tmpX_right, //search everything to the right of left search border
                            Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                        PointsCntFound = !NoPointsFound;
                        RightSearchIndex = FullPointsCnt;
                        return resultRange;
                    }
                    // The next range starts at or past x_right, so the whole query lies in the
                    // current range's tail and the lower level handles it alone.
                    if (currentRange.MinTime >= x_right.Value) //still didn't find the range
                    {
                        return Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref x_right, Indexers, LeftSearchIndex,
                            out RightSearchIndex, out NoPointsFound);
                    }
                    FuzzyPoint searchEndPoint = new FuzzyPoint(currentRange.MinTime);
                    resultRange = Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref searchEndPoint,
                        Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                    PointsCntFound = !NoPointsFound;
                }
                // Each range ending before x_right lies fully inside the query and is merged whole
                // without reading its samples.
                while (currentRange.MaxTime < x_right.Value)
                {
                    if (!PointsCntFound)
                    {
                        PointsCntFound = true;
                        resultRange = currentRange;
                    }
                    else
                        resultRange.Union(ref currentRange);

                    if (!It.GetNextPoint(ref currentRange))
                    {
                        RightSearchIndex = FullPointsCnt;
                        NoPointsFound = !PointsCntFound;
                        return resultRange;
                    }
                }
                // This range begins at or after x_right, so none of it belongs to the result and
                // the next search starts at its first raw sample, capped at FullPointsCnt.
                if (currentRange.MinTime >= x_right.Value)
                {
                    RightSearchIndex = Math.Min(It.CurIndex * ThisIndexerDegree, FullPointsCnt);
                    NoPointsFound = !PointsCntFound;
                    return resultRange;
                }

                // Tolerance rule: a range that straddles x_right is dropped whole when x_right is
                // nearer its start than its end and the range lies strictly inside x_right's fuzzy
                // band. For example, range 10..14 with x_right 11 and band 9..15 gives 1 < 3 and
                // fits inside both bounds, so the range is skipped.
                if ((x_right.Value - currentRange.MinTime < currentRange.MaxTime - x_right.Value) && (currentRange.MaxTime < x_right.FuzzyMax && currentRange.MinTime > x_right.FuzzyMin))
                {
                    RightSearchIndex = Math.Min(It.CurIndex * ThisIndexerDegree, FullPointsCnt);
                    NoPointsFound = !PointsCntFound;
                    return resultRange;
                }

                // A range that ends within the fuzzy band is taken whole even though it overshoots
                // x_right, and the next search starts after it.
                if (currentRange.MaxTime <= x_right.FuzzyMax)
                {
                    RightSearchIndex = Math.Min((It.CurIndex + 1) * ThisIndexerDegree, FullPointsCnt);
                    NoPointsFound = false;
                    if (!PointsCntFound)
                        return currentRange;
                    resultRange.Union(ref currentRange);
                    return resultRange;
                }

                // Otherwise only the part of the range before x_right is needed, and the lower
                // level computes it starting at this range's first raw sample.
                FuzzyPoint bufferLeftTime = new FuzzyPoint(currentRange.MinTime);
                if (!PointsCntFound)
                {
                    return Indexers[ThisIndexerIndex - 1].CreateDataRange(ref bufferLeftTime, ref x_right, Indexers,
                        It.CurIndex * ThisIndexerDegree, out RightSearchIndex, out NoPointsFound);
                }
                DataRange leftRange = Indexers[ThisIndexerIndex - 1].CreateDataRange(ref bufferLeftTime, ref x_right, Indexers,
                    It.CurIndex * ThisIndexerDegree, out RightSearchIndex, out NoPointsFound);
                // The lower level found nothing, but earlier ranges did, so the result is kept and
                // reported as non-empty.
                if (NoPointsFound == true)
                {
                    NoPointsFound = false;
                    return resultRange;
                }

                resultRange.Union(ref leftRange);

                return resultRange;

            }
            finally
            {
                // Runs on every return above, including the recursive ones.
                FileMapperCache.Inst.UnlockPageUnload();
            }
        }

        /// <summary>
        /// Binary search over this level's ranges in the half-open window [nLeftBorder,
        /// nRightBorder) of level-local indices. Once a range containing time is found, or one
        /// candidate remains, the window is mapped to that range's 20 entries one level down and
        /// the search recurses there, so the result is a raw sample index.
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            if (_storage.PointsCnt == 0)
                return 0;
            DataRange tmp_range = new DataRange();
            // Extreme times map directly to the start or the end of the raw data.
            if (time <= double.MinValue)
                return 0;
            else if (time >= double.MaxValue)
                return FullPointsCnt;


            long nMiddleBorder = -1;
            while (nLeftBorder + 1 != nRightBorder)
            {
                nMiddleBorder = (nLeftBorder + nRightBorder) / 2;
                // A midpoint past the stored ranges means the time lies past all data.
                if (nMiddleBorder >= _storage.PointsCnt)
                    return FullPointsCnt;
                byte[] point1 = _storage.GetPoint(nMiddleBorder);
                if (point1 == null)
                    throw new FileLoadException();
                tmp_range.Reinit(point1);
                // The range lies wholly before time. If no candidate remains, the answer is the
                // first raw sample of the next range, nLeftBorder * 20^ThisIndexerIndex; e.g. at
                // level 1 a next range index of 3 gives raw index 60.
                if (tmp_range.MaxTime < time)
                {
                    nLeftBorder = nMiddleBorder + 1;
                    if (nLeftBorder == nRightBorder)
                    {
                        for (int i = 0; i < ThisIndexerIndex; i++)
                        {
                            nLeftBorder *= 20;
                        }
                        return Math.Min(nLeftBorder, FullPointsCnt);
                    }
                    else
                        continue;
                }
                else if (tmp_range.MinTime > time)
                {
                    // The range starts after time, so the answer lies to its left.
                    nRightBorder = nMiddleBorder;
                    continue;
                }
                else
                {
                    // time falls inside this range, so the search descends into it.
                    nLeftBorder = nMiddleBorder;
                    break;
                }
            }

            // e.g. range 5 becomes window 100..120 of the level below, trimmed to that level's
            // count when its last range is partly filled.
            nLeftBorder *= 20; nRightBorder = Math.Min(nLeftBorder + 20, _prevLevelIndexer.ThisIndexerPointsCnt);

            return _prevLevelIndexer.FindPointIndexByTime(time, nLeftBorder, nRightBorder);
        }

        /// <summary>
        /// Returns false when no storage exists; otherwise it returns the storage's own save
        /// result.
        /// </summary>
        public override bool Store(bool setReadonly)
        {
            if (_storage == null) return false;
            return _storage.StoreFile(setReadonly);
        }

        /// <summary>
        /// Adds the memory and upper-indexer flags to the caller's type and inserts this level's
        /// index into the mask, as the constructor does.
        /// </summary>
        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            type |= SignalType.Memory | SignalType.FreeTime | SignalType.SingleValues | SignalType.UpperIndexer;
            fileNameMask = fileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }

    }
}
