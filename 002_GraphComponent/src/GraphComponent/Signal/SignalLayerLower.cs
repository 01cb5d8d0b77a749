/*
 * Stores the raw time/value samples at the bottom of a free-time signal's level stack and answers
 * queries on them directly. AddSamples first collapses runs of discontinuity markers with
 * MergeDiscontinuity, which may rewrite the sample already stored last. It then appends the
 * samples and hands the same packet to level 1, creating that level through _CreateNextIndexer
 * once 20,000 samples are stored. Upper levels call CreateDataRange, CreateDataRangeProb and
 * FindPointIndexByTime here to resolve exact edges by linear scan or binary search. The derived
 * class differs only in marking its file for probability ranges and building a probability-value
 * indexer as level 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GraphComponent.Logging;
using System.Windows.Forms;
using GraphComponent.Config;

namespace GraphComponent.Signal
{
    public class SignalLayerLow : SignalLayerFreeTime
    {
        readonly FileMapperStorage_DataSample _storage;
        protected override FileMapperStorage _Storage { get { return _storage; } }

        /// <summary>
        /// upperLayerUsesProbRanges only adds the ProbabilityRanges flag to the file type, so it
        /// has no effect on memory-based storage.
        /// </summary>
        internal SignalLayerLow(string FileNameMask, LoadReason reason, bool upperLayerUsesProbRanges, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
        {
            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.CreateNewMemoryStorage();
            }
            else
            {
                // Level index 0 is inserted before the placeholder, matching the file naming of
                // the upper levels.
                string FileName = this.FileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
                SignalType signalType = SignalType.FreeTimeSingleValue;
                if (upperLayerUsesProbRanges)
                    signalType |= SignalType.ProbabilityRanges;
                if (reason == LoadReason.CreateNew)
                {
                    Exception CreateException;
                    _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.CreateNewFileMappingStorage(FileName, signalType, pointsCntBeforeFirstStore, out CreateException);
                    // Creation errors are handed to the registrator rather than thrown.
                    if (CreateException != null && errReger != null)
                        errReger.RaiseFileAccessError(this, CreateException);
                }
                else if (reason == LoadReason.OpenWrite)
                {
                    _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.OpenMappingStorage(FileName, true, signalType, pointsCntBeforeFirstStore);
                }
                else if (reason == LoadReason.OpenRead)
                {
                    _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.OpenMappingStorage(FileName, false, signalType, 0);
                }
            }
            _storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            _storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
        }

        /// <summary>
        /// At the bottom level, the full count is this level's own count.
        /// </summary>
        public override long FullPointsCnt { get { return ThisIndexerPointsCnt; } }


        /// <summary>
        /// Throws FileLoadException when storage returns no bytes for the index.
        /// </summary>
        internal DataSample GetSample(long index)
        {
            byte[] valueBytes = _storage.GetPoint(index);
            if (valueBytes == null)
                throw new FileLoadException();
            return new DataSample(valueBytes);
        }

        /// <summary>
        /// Counts the levels needed for this many samples, using the 20,000 threshold at which
        /// AddSamples creates the next level and ceiling division by 20 per level. For example,
        /// 25,000 samples give 1,250 ranges, so 2 levels; 400,000 give 20,000 and then 1,000, so 3.
        /// </summary>
        public override int GetNeededIndexersCnt()
        {
            int retVal = 1;

            long indexReqire = ThisIndexerPointsCnt;
            while (indexReqire >= 20000)
            {
                indexReqire = indexReqire / 20 + (uint)((indexReqire % 20 > 0) ? 1 : 0);
                retVal++;
            }

            return retVal;
        }
        /// <summary>
        /// Same scan as CreateDataRange, but it accumulates a DataRangeProb.
        /// </summary>
        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
            long LeftSearchIndex, out long RightSearchIndex/*this is only search boundary, min\max will be recalculated by the caller*/, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;

            // Nothing can be scanned at or past the end: the result is empty and RightSearchIndex
            // stays at the start index.
            if (ThisIndexerPointsCnt == 0 || RightSearchIndex >= ThisIndexerPointsCnt)
                return new DataRangeProb();

            var It = _storage.GetPointIterator(RightSearchIndex);
            DataSample curSample = DataSample.Discontinuity;
            // If the start point cannot be read, a NaN range is returned instead of the empty
            // default, and NoPointsFound stays true.
            if (!It.GetCurPoint(ref curSample))
                return DataRangeProb.CreateNaN();

            while (curSample.Time < x_left.Value)
            {
                if (!It.GetNextPoint(ref curSample))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    return new DataRangeProb();
                }
            }
            if (curSample.Time >= x_right.Value)
            {
                RightSearchIndex = It.CurIndex;
                return new DataRangeProb();
            }
            DataRangeProb retVal = new DataRangeProb(curSample);

            while (It.GetNextPoint(ref curSample))
            {
                if (curSample.Time >= x_right.Value)
                {
                    RightSearchIndex = It.CurIndex;
                    break;
                }
                else
                    retVal.Union(ref curSample);
            }
            if (curSample.Time < x_right.Value)
                RightSearchIndex = ThisIndexerPointsCnt;

            NoPointsFound = false;
            return retVal;
        }

        /// <summary>
        /// Linear scan from LeftSearchIndex over the half-open time window [x_left.Value,
        /// x_right.Value); only the exact values are used, not the fuzzy bounds. RightSearchIndex
        /// ends as the index of the first sample at or after x_right, or as the sample count when
        /// the data ends first.
        /// </summary>
        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
            long LeftSearchIndex, out long RightSearchIndex/*this is only search boundary, min\max will be recalculated by the caller*/, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;

            if (ThisIndexerPointsCnt == 0 || RightSearchIndex >= ThisIndexerPointsCnt)
                return new DataRange();

            var It = _storage.GetPointIterator(RightSearchIndex);
            DataSample curSample = DataSample.Discontinuity;
            if (!It.GetCurPoint(ref curSample))
                return DataRange.CreateNaN();

            // Skips samples before the window; running out means all remaining data lies before
            // it.
            while (curSample.Time < x_left.Value)
            {
                if (!It.GetNextPoint(ref curSample))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    return new DataRange();
                }
            }
            // The first sample reached is already past the window, so it becomes the next search
            // start.
            if (curSample.Time >= x_right.Value)
            {
                RightSearchIndex = It.CurIndex;
                return new DataRange();
            }

            DataRange retVal = new DataRange(curSample);

            while (It.GetNextPoint(ref curSample))
            {
                if (curSample.Time >= x_right.Value)
                {
                    RightSearchIndex = It.CurIndex;
                    break;
                }
                else
                    retVal.Union(ref curSample);
            }
            // The last sample read lies inside the window only when the data ran out, so the next
            // search starts at the end.
            if (curSample.Time < x_right.Value)
                RightSearchIndex = ThisIndexerPointsCnt;

            NoPointsFound = false;
            return retVal;
        }

        /// <summary>
        /// Only DataPacket_DataSample packets are accepted; any other packet type returns false
        /// without storing anything.
        /// </summary>
        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> Indexers)
        {
            DataPacket_DataSample _samples = samples as DataPacket_DataSample;
            if (_samples == null)
                return false;
            if (_samples.PointsCnt == 0)
                return true;

            DataSample? prevSample = null;
            // The stored last sample lets MergeDiscontinuity join a marker run that spans the
            // previous packet and this one.
            if (_storage.PointsCnt > 0)//if we already have some points, we need to get back the last point
            {
                prevSample = new DataSample(_storage.GetLastPoint());
            }
            DataSample? newFistSample;
            MergeDiscontinuity(_samples.Data, prevSample, out newFistSample);
            // A returned sample replaces the stored last point and propagates upward before the
            // new points are appended.
            if (newFistSample.HasValue)
                this.ModifyLastSample(newFistSample.Value, Indexers);
            // The packet may have consisted only of redundant markers, leaving nothing to add.
            if (_samples.Data.Count == 0)
                return true;

            bool retVal = _storage.AddPoints(_samples.Data);

            if (Indexers.Count > 1)
            {
                // _samples is the same object as samples, so level 1 receives the already merged
                // list.
                retVal &= Indexers[1].AddSamples(samples, Indexers);
                return retVal;
            }//if indexer of proper level does not exist
            else if (_storage.PointsCnt >= 20 * 1000)
            {
                //copy old data
                List<DataSample> Values = new List<DataSample>((int)_storage.PointsCnt);
                // Only the points stored before this call are copied back; the new packet is fed
                // to the new level separately afterwards, so it sees the old data and then the new
                // data in order.
                int cnt = (int)_storage.PointsCnt - samples.PointsCnt;
                if (cnt > 0)
                {
                    FileMapperCache.Inst.LockPageUnload(); //Do not allow page unload - we do not need many threads to do IO operations
                    try
                    {
                        var It = _storage.GetPointIterator(0);

                        byte[] pnt;
                        if (!It.GetCurPoint(out pnt))
                            throw new FileLoadException();
                        Values.Add(new DataSample(pnt, 0));
                        for (int i = 1; i < cnt; i++)
                        {
                            if (!It.GetNextPoint(out pnt))
                                throw new FileLoadException();
                            Values.Add(new DataSample(pnt));
                        }
                    }
                    finally
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                    }
                }

                //generate list of DataSample, which we need to push to the next layer indexer
                DataPacket_DataSample tSignalSamples = new DataPacket_DataSample(Values);

                //create next layer indexer
                SignalLayerFreeTime newInd = _CreateNextIndexer();
                // The new level is added to the list before it is fed, because each level finds
                // the one above it by its position in Indexers.
                Indexers.Add(newInd);
                retVal &= newInd.AddSamples(tSignalSamples, Indexers);

                //add new samples
                retVal &= newInd.AddSamples(_samples, Indexers);
            }

            return retVal;
        }

        /// <summary>
        /// Inclusive index span of redundant markers to delete from the sample list; e.g. span 3..5
        /// has Count 3.
        /// </summary>
        struct Discontinuity
        {
            public readonly int FirstIndex;
            public readonly int LastIndex;
            public Discontinuity(int firstIndex, int lastIndex)
            {
                this.FirstIndex = firstIndex;
                this.LastIndex = lastIndex;
            }
            public int Count { get { return LastIndex - FirstIndex + 1; } }
        }

        /// <summary>
        /// Shrinks each run of consecutive discontinuity markers to a single marker, in place. A
        /// run inside the list keeps its last marker. A run at the list's start that follows a
        /// stored marker is removed entirely, and its last marker is returned in newPrevSample to
        /// overwrite the stored one.
        /// </summary>
        public static void MergeDiscontinuity(List<DataSample> samples, DataSample? oldPrevSample, out DataSample? newPrevSample)
        {
            newPrevSample = null;
            if (samples.Count == 0)
                return;

            List<Discontinuity> dscList = new List<Discontinuity>();

            int i = 0;
            DataSample cur;
            // Leading markers after a stored marker: the whole leading run is deleted; e.g. packet
            // D D V after a stored D deletes indices 0..1 and returns the marker at index 1.
            if (samples[i].IsDiscontinuity && oldPrevSample.HasValue)//process on merging boundary
            {
                cur = oldPrevSample.Value;
                if (cur.IsDiscontinuity)
                {
                    int iNext = FindValidSample(samples, i);
                    dscList.Add(new Discontinuity(i, iNext - 1));
                    newPrevSample = samples[iNext - 1];
                    i = iNext;
                }
            }
            // A marker followed by another marker starts a run. FindValidSample gives the first
            // valid sample after it, and the span stops one short of that so the run's last marker
            // stays; e.g. V D D D V records span 1..2.
            while (i < samples.Count - 1)
            {
                cur = samples[i];
                if (cur.IsDiscontinuity)
                {
                    cur = samples[i + 1];
                    if (cur.IsDiscontinuity)
                    {
                        int iNext = FindValidSample(samples, i + 1);
                        dscList.Add(new Discontinuity(i, iNext - 2));
                        i = iNext;
                    }
                }
                // Also steps past the valid sample that ended a run.
                i++;
            }

            if (dscList.Count == 0)
                return;

            // Compaction: the samples between spans are shifted left over the deleted spans, then
            // the tail is cut. For example, V D D D V with span 1..2 copies indices 3 and 4 to 1
            // and 2, leaving V D V; if every sample is deleted, the list ends empty.
            int toIndex = dscList[0].FirstIndex;
            for (i = 0; i < dscList.Count; i++)
            {
                int fromIndex = (i + 1 < dscList.Count) ? dscList[i + 1].FirstIndex : samples.Count;
                int from = dscList[i].FirstIndex + dscList[i].Count;
                while (from < fromIndex)
                {
                    samples[toIndex++] = samples[from++];
                }
            }
            samples.RemoveRange(toIndex, samples.Count - toIndex);
        }

        /// <summary>
        /// Returns index itself when that sample is valid; otherwise it returns the first later
        /// non-marker index, or samples.Count when only markers follow.
        /// </summary>
        static int FindValidSample(List<DataSample> samples, int index)
        {
            if (!samples[index].IsDiscontinuity)
                return index;
            int i = index + 1;
            for (; i < samples.Count; i++)
                if (!samples[i].IsDiscontinuity)
                    break;
            return i;
        }

        /// <summary>
        /// Overwrites the stored last sample with newLastSample and passes it up as a one-sample
        /// DataRange, so level 1 widens its last range to match.
        /// </summary>
        public void ModifyLastSample(DataSample newLastSample, List<SignalLayerFreeTime> Indexers)
        {
            byte[] lastPoint = _storage.GetLastPoint();
            newLastSample.GetAsByte(ref lastPoint, 0);
            _storage.ModifyLastPoint(lastPoint);
            if (Indexers.Count > ThisIndexerIndex + 1)
            {
                DataRange rng = (new DataPacket_DataSample(new List<DataSample>(1) { newLastSample })).GetRange(0, 1);
                Indexers[ThisIndexerIndex + 1].ModifyLastSample(rng, Indexers);
            }
        }

        /// <summary>
        /// The new level gets the same storage kind as this one, and the first-store threshold is
        /// divided by 20 along with the point count.
        /// </summary>
        protected virtual SignalLayerFreeTime _CreateNextIndexer()
        {
            if (_storage.CurMode == FileMapperStorage.StorageMode.MemoryBased)
            {
                return new SignalLayerIndexer("", this, LoadReason.CreateMemoryBased, 0, _fileAccessErrRegistrator);
            }
            return new SignalLayerIndexer(FileNameMask, this, LoadReason.CreateNew, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);
        }

        /// <summary>
        /// Maps a sample to a graph point at the given screen column, with time as X and value as
        /// Y.
        /// </summary>
        static GraphSample GraphSampleFromDataSample(DataSample sample, int screen_x)
        {
            GraphSample gsample = new GraphSample(screen_x, new PointD(sample.Time, sample.Value));
            return gsample;
        }

        /// <summary>
        /// Widens a graph point's extremes with one sample. Markers are ignored, and a NaN minimum
        /// Y means the point is still empty. Min and max are tested with else-if because, once
        /// initialised, a value cannot be both below min and above max.
        /// </summary>
        static void Combine(ref GraphSample Point, ref DataSample sample)
        {
            if (sample.IsDiscontinuity)
                return;

            if (Double.IsNaN(Point.MinPoint.Y))
            {
                Point.MinPoint.Y = sample.Value;
                Point.MinPoint.X = sample.Time;
                Point.MaxPoint.Y = sample.Value;
                Point.MaxPoint.X = sample.Time;
            }
            else if (Point.MinPoint.Y > sample.Value)
            {
                Point.MinPoint.Y = sample.Value;
                Point.MinPoint.X = sample.Time;
            }
            else if (Point.MaxPoint.Y < sample.Value)
            {
                Point.MaxPoint.Y = sample.Value;
                Point.MaxPoint.X = sample.Time;
            }
        }

        /// <summary>
        /// Binary search in [nLeftBorder, nRightBorder) for the first sample whose time is not less
        /// than time, or for any sample exactly equal to it.
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            if (_storage.PointsCnt == 0)
                return 0;
            if (time <= double.MinValue)
                return 0;
            else if (time >= double.MaxValue)
                return _storage.PointsCnt;

            DataSample tmp_sample = new DataSample();
            long nMiddleBorder;
            while (true)
            {
                nMiddleBorder = (nLeftBorder + nRightBorder) / 2;
                // When the window reaches past the stored data, the midpoint is returned as it is.
                if (nMiddleBorder >= _storage.PointsCnt)
                    return nMiddleBorder;
                byte[] point1 = _storage.GetPoint(nMiddleBorder);
                if (point1 == null)
                    throw new FileLoadException();
                tmp_sample.Reinit(point1);
                // e.g. left 7 and right 8 with sample 7 earlier than time gives 8; if sample 7 is
                // not earlier, the result is 7.
                if (nMiddleBorder == nLeftBorder)	//searched point is exactly found (or is behind the last point)
                {//need to sear right border further (while other conditions are false)
                    if (tmp_sample.Time < time)
                        nLeftBorder = nMiddleBorder + 1;

                    return nLeftBorder;
                }

                if (tmp_sample.Time < time)
                {
                    nLeftBorder = nMiddleBorder + 1;
                    continue;
                }
                else if (tmp_sample.Time > time)
                {
                    nRightBorder = nMiddleBorder;
                    continue;
                }
                else
                    break;
            }
            return nMiddleBorder;
        }

        /// <summary>
        /// Copies up to count samples from fromIndex into data, resizing it to the clamped count; a
        /// start out of range yields an empty array, and true is returned either way.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, ref DataSample[] data)
        {
            if (fromIndex >= ThisIndexerPointsCnt || fromIndex < 0)
            {
                Array.Resize<DataSample>(ref data, 0);
                return true;
            }

            // e.g. with 100 stored, fromIndex 90 and count 20, count becomes 10.
            if (fromIndex + count > ThisIndexerPointsCnt)
                count = (int)(ThisIndexerPointsCnt - fromIndex);

            Array.Resize<DataSample>(ref data, count);

            var It = _storage.GetPointIterator(fromIndex);
            byte[] point1;
            for (int i = 0; i < count; i++)
            {
                It.GetCurPoint(out point1);
                // DataSample is a struct, so Reinit fills the array element in place.
                data[i].Reinit(point1);
                if (!It.MoveNext())
                    break;
            }
            return true;
        }

        public override bool Store(bool setReadonly)
        {
            if (_storage == null) return false;
            return _storage.StoreFile(setReadonly);
        }

        /// <summary>
        /// Uses the same flags as the indexer export except UpperIndexer, and inserts level index 0
        /// into the mask.
        /// </summary>
        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            type |= SignalType.Memory | SignalType.FreeTime | SignalType.SingleValues;
            fileNameMask = fileNameMask.Replace("{0}", this.ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }
    }

    /// <summary>
    /// Bottom level of a probability-range signal: the base constructor is told to add the
    /// ProbabilityRanges flag, and the level created above it is a SignalLayerProbValIndexer.
    /// </summary>
    public class SignalLayerLowInProbablSignal : SignalLayerLow
    {
        internal SignalLayerLowInProbablSignal(string FileNameMask, LoadReason reason, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, reason, true, pointsCntBeforeFirstStore, errReger)
        { }

        protected override SignalLayerFreeTime _CreateNextIndexer()
        {
            if (_Storage.CurMode == FileMapperStorage.StorageMode.MemoryBased)
            {
                return new SignalLayerProbValIndexer("", this, LoadReason.CreateMemoryBased, false, 0, _fileAccessErrRegistrator);
            }
            return new SignalLayerProbValIndexer(FileNameMask, this, LoadReason.CreateNew, false, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);
        }
    }

}
