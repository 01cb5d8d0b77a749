/*
 * Stores the raw samples of a free-time signal in a FileMapperStorage that is memory-based or
 * file-mapped, as the bottom layer of a stack of indexer layers kept in a shared indexers list.
 * New packets enter through AddSamples: runs of discontinuity markers are collapsed, the points
 * are appended to storage, and then they are passed to the next layer. That next layer is created
 * and back-filled from this layer once storage holds 20000 points. Reads either walk the storage
 * with an iterator, to aggregate a time range or copy table rows, or binary-search it by time. A
 * subclass for probabilistic signals changes the storage flags and the kind of upper layer it
 * creates.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Drawing;

namespace Libraries.Signals
{
    /// <summary>
    /// Upper layers are reached as indexers[ThisIndexerIndex + 1], so the list passed in must hold
    /// this layer at that position.
    /// </summary>
    public class SignalLayerLow : SignalLayerFreeTime
    {
        // var during one-time assignments
        private readonly FileMapperStorage_DataSample _storage;
        public override FileMapperStorage Storage
        {
            get { return _storage; }
        }

        /// <summary>
        /// Storage depends on reason: memory-based storage needs no file name, while the three file
        /// reasons use a layer-specific mask and differ in write access and in the pre-store count
        /// passed on (OpenRead passes 0). pointsCntWasAutoRestored reports whether opening restored
        /// a nonzero point count.
        /// </summary>
        internal SignalLayerLow(string FileNameMask, LoadReason reason, bool upperLayerUsesProbRanges, long pointsCntBeforeFirstStore, 
                                IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
        {
            long restoredPointsCnt = 0;
            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.CreateNewMemoryStorage();
            }
            else
            {
                // Inserts this layer's index before the placeholder so each layer gets its own
                // files; for example, mask data{0}.bin with index 0 becomes data0{0}.bin.
                string localFileNameMask = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");

                Libraries.Signals.SignalType storageType = Libraries.Signals.SignalType.FreeTimeSingleValue;
                // The ProbabilityRanges flag is added only when the layer above stores probability
                // ranges.
                if (upperLayerUsesProbRanges)
                    storageType |= Libraries.Signals.SignalType.ProbabilityRanges;

                if (reason == LoadReason.CreateNew)
                {
                    Exception exception;
                    _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.
                                        CreateNewFileMappingStorage(localFileNameMask, storageType, pointsCntBeforeFirstStore, out exception);

                    // A creation failure is reported only through errReger, and only when one is
                    // given; the exception is not rethrown here.
                    if (exception != null)
                        if (errReger != null)
                            errReger.RaiseFileAccessError(this, exception);

                }
                else if (reason == LoadReason.OpenWrite)
                {
                    _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.
                                       OpenMappingStorage(localFileNameMask, true, storageType, pointsCntBeforeFirstStore, out restoredPointsCnt);
                }
                else if (reason == LoadReason.OpenRead)
                {
                    _storage = FileMapperStorage<DataSample, FileMapperStorage_DataSample>.
                                     OpenMappingStorage(localFileNameMask, false, storageType, 0, out restoredPointsCnt);
                }
            }
            pointsCntWasAutoRestored = (restoredPointsCnt != 0);

            // These subscriptions run after every branch, so they rely on _storage having been
            // assigned above.
            _storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            _storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
        }

        public override long FullPointsCnt
        {
            get { return ThisIndexerPointsCnt; }
        }

        public override int LastPointCompression
        {
            get { return 1; }
        }

        internal DataSample GetSample(long index, bool assumeOptimizedLockCall)
        {
            // assumeOptimizedLockCall selects GetPointInternal instead of GetPoint; a null result
            // from either becomes a FileLoadException rather than being returned.
            byte[] bytes = assumeOptimizedLockCall ? _storage.GetPointInternal(index) : _storage.GetPoint(index);
            if (bytes == null)
                throw new FileLoadException();
            return new DataSample(bytes);
        }

        /// <summary>
        /// Counts this layer plus every upper layer. Each upper layer holds the layer below's count
        /// divided by 20, rounded up, and another layer is added while one still holds at least
        /// 20000 points. Example: 500000 points give 25000, then 1250, so 3 layers.
        /// </summary>
        public override int GetNeededIndexersCnt()
        {
            int cnt = 1; // indexer over signal

            // Remember: indexers (signal levels) will be created till points count in upper level is less than _maxPointsInPacket
            long futureIndexerPointsCnt = ThisIndexerPointsCnt;
            while (futureIndexerPointsCnt >= 20000)
            {
                // Ceiling division by 20: 20001 points become 1000 + 1 = 1001.
                futureIndexerPointsCnt = futureIndexerPointsCnt / 20 + (futureIndexerPointsCnt % 20 > 0 ? 1u : 0);
                cnt++;
            }

            return cnt;
        }

        /// <summary>
        /// Aggregates points with Time in the half-open range [x_left, x_right), scanning forward
        /// from LeftSearchIndex. RightSearchIndex is set to the first point at or past x_right, or
        /// to the point count when the scan runs off the end, so the next range can start there.
        /// NoPointsFound stays true unless a point was aggregated; an unreadable first point gives
        /// a NaN range.
        /// </summary>
        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
                                                            long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;

            // Special case for empty signals
            if (ThisIndexerPointsCnt == 0 || RightSearchIndex >= ThisIndexerPointsCnt)
                return new DataRangeProb();


            // Get first point
            FileMapperStorage_DataSample.PointerInFile iterator = _storage.GetPointIterator(RightSearchIndex);
            DataSample new_point = DataSample.Discontinuity;
            if (!iterator.GetCurPoint(ref new_point))
                return DataRangeProb.CreateNaN();

            // Skips points before x_left; if none remain, the next search position is set to the
            // point count.
            while (new_point.Time < x_left.Value)
            {
                if (!iterator.GetNextPoint(ref new_point))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    return new DataRangeProb();
                }
            }

            // The first point at or after x_left already lies at or past x_right, so the range is
            // empty and the next search starts at that point.
            if (new_point.Time >= x_right.Value)
            {
                RightSearchIndex = iterator.CurIndex;
                return new DataRangeProb();
            }

            // Seeds the range with the first point inside, then unions each later point until
            // x_right or the end of storage.
            DataRangeProb result = new DataRangeProb(new_point);
            while (true)
            {
                if (!iterator.GetNextPoint(ref new_point))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    break;
                }

                if (new_point.Time >= x_right.Value)
                {
                    RightSearchIndex = iterator.CurIndex;
                    break;
                }

                result.Union(ref new_point);
            }

            NoPointsFound = false;
            return result;
        }

        /// <summary>
        /// Same scan as CreateDataRangeProb, producing a DataRange; the search rules of the two
        /// must stay identical.
        /// </summary>
        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;

            // Special case for empty signals
            if (ThisIndexerPointsCnt == 0 || RightSearchIndex >= ThisIndexerPointsCnt)
                return new DataRange();


            // Get first point
            FileMapperStorage_DataSample.PointerInFile iterator = _storage.GetPointIterator(RightSearchIndex);
            DataSample new_point = DataSample.Discontinuity;
            if (!iterator.GetCurPoint(ref new_point))
                return DataRange.CreateNaN();

            while (new_point.Time < x_left.Value)
            {
                if (!iterator.GetNextPoint(ref new_point))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    return new DataRange();
                }
            }

            if (new_point.Time >= x_right.Value)
            {
                RightSearchIndex = iterator.CurIndex;
                return new DataRange();
            }

            DataRange result = new DataRange(new_point);
            while (true)
            {
                if (!iterator.GetNextPoint(ref new_point))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    break;
                }

                if (new_point.Time >= x_right.Value)
                {
                    RightSearchIndex = iterator.CurIndex;
                    break;
                }

                result.Union(ref new_point);
            }

            NoPointsFound = false;
            return result;
        }

        // May throw FileLoadExceptions
        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> indexers)
        {
            // Samples must be sorted by the time.
            DataPacket_DataSample dataSamples = samples as DataPacket_DataSample;
            // Only DataPacket_DataSample packets are accepted; any other packet type returns false
            // and nothing is stored, while an empty packet counts as success.
            if (dataSamples == null)
                return false;

            if (dataSamples.PointsCnt == 0)
                return true;

            // The last stored point lets MergeDiscontinuity drop leading markers that would repeat
            // a stored marker.
            DataSample? prevSample = null;
            if (_storage.PointsCnt > 0)
                prevSample = new DataSample(_storage.GetLastPoint());

            MergeDiscontinuity(prevSample, dataSamples.Data, indexers);
            // Merging can remove every sample, for example a packet of only markers after a stored
            // marker. When it only shortened the list, PointsCnt no longer matches Data, so the
            // next lines rebuild the packet before it reaches storage and the layers above.
            if (dataSamples.Data.Count == 0)
                return true;

            // update 'samples' variable if list was updated, but pointsCnt not
            if (dataSamples.PointsCnt != dataSamples.Data.Count)
                samples = dataSamples = new DataPacket_DataSample(dataSamples.Data);


            bool allPointsAdded = _storage.AddPoints(dataSamples.Data);

            // During in-place restore only this layer is written; upper layers are not updated.
            if (_storage.InplaceRestoreModeActivated)
                return allPointsAdded; // No need to add points to next indexers during recovery
            else
            {
                // If we have existing indexers, just update them
                if (indexers.Count > 1)
                {
                    // Upper layers already exist, so the packet goes to the first of them, which
                    // forwards it further; &= keeps false if any layer failed.
                    allPointsAdded &= (indexers[1]).AddSamples(dataSamples, indexers);
                    return allPointsAdded;
                }

                // If there is no indexer, create them if needed
                if (_storage.PointsCnt >= 20000)
                {
                    // Perform full indexer creation on container-file initialization
                    allPointsAdded &= _CreateAndFillNextLevelIndexer(dataSamples, indexers, -1);
                    // The first upper layer has just been created and back-filled from all stored
                    // points; -1 makes it derive its pre-store count from this layer's.
                    return allPointsAdded;
                }
            }

            return allPointsAdded;
        }

        // May throw FileLoadExceptions
        protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFreeTime> indexers)
        {
            // Copies pointsCnt stored points from fromPoint into indexers[ThisIndexerIndex + 1],
            // which must already exist, in portions of at most 1,000,000. For example, 2,500,000
            // points go up as 1,000,000, 1,000,000 and 500,000.
            const int maxPacketSize = 1000000;

            List<DataSample> portionPointsList = new List<DataSample>((int)Math.Min(maxPacketSize, _storage.PointsCnt));
            bool success = true;
            FileMapperStorage.PointerInFile iterator = null;

            SignalLayerFreeTime nextIndexer = indexers[ThisIndexerIndex + 1];

            // Devide adding points by packets
            for (long portionStartIndex = 0; portionStartIndex < pointsCnt; portionStartIndex += maxPacketSize)
            {
                // Prevent storing file content to cache if very big amount of points was added
                FileMapperCache.Inst.LockPageUnload();

                int portionPointsCnt = (int)Math.Min(pointsCnt - portionStartIndex, maxPacketSize);
                // The last portion takes the remainder; each later portion gets a fresh list
                // because the previous list was handed to the next layer inside a packet.
                if (portionStartIndex > 0)
                    portionPointsList = new List<DataSample>(portionPointsCnt);

                // The iterator is created once at fromPoint and kept across portions; each later
                // portion first steps past the last point already read, and any failed move or
                // read throws FileLoadException.
                try
                {
                    // Get source points
                    if (iterator == null)
                        iterator = _storage.GetPointIterator(fromPoint);
                    else if (!iterator.MoveNext())
                        throw new FileLoadException();

                    // Save first point from fixed range (by optimized algorithm we will not lock this point, so should save it)
                    byte[] bytes;
                    if (!iterator.GetCurPoint(out bytes))
                        throw new FileLoadException();
                    portionPointsList.Add(new DataSample(bytes, 0));

                    // Copy next points
                    for (int portionPointIndex = 1; portionPointIndex < portionPointsCnt; ++portionPointIndex)
                    {
                        if (!iterator.GetNextPoint(out bytes))
                            throw new FileLoadException();
                        portionPointsList.Add(new DataSample(bytes));
                    }
                }
                finally
                {
                    // Always paired with the LockPageUnload before the try, including when a read
                    // throws.
                    FileMapperCache.Inst.UnlockPageUnload();
                }

                // Add points to next layer
                DataPacket_DataSample packetSamples = new DataPacket_DataSample(portionPointsList);
                // Non-short-circuit &, so every portion is still sent to the next layer after a
                // failed one.
                success = success & nextIndexer.AddSamples(packetSamples, indexers);
            }

            return success;
        }

        // May throw FileLoadExceptions
        internal override bool _CreateAndFillNextLevelIndexer(DataPacketFreeTime lastAddedPacket, List<SignalLayerFreeTime> indexers, 
                                                             long pointsBeforeFirstStore)
        {
            // Creates the layer above and appends it to indexers; it lands at ThisIndexerIndex + 1
            // only when this layer is last in the list. It is then filled from this layer's stored
            // points.
            bool success = true;
            // Points of lastAddedPacket are already in storage, so they are left out of the
            // back-fill and added last as their own packet.
            long pointsInThisLayer = _storage.PointsCnt;
            if (lastAddedPacket != null)
                pointsInThisLayer -= lastAddedPacket.PointsCnt;

            SignalLayerFreeTime newIndexer = _CreateNextIndexer(pointsBeforeFirstStore);
            indexers.Add(newIndexer);

            // A layer created during in-place restore inherits that mode.
            if (Storage.InplaceRestoreModeActivated)
                newIndexer.Storage.InplaceRestoreModeActivated = true;

            success &= _AddPointsFromThisLayerToNextLayer(0, pointsInThisLayer, indexers);

            if (lastAddedPacket != null && lastAddedPacket.PointsCnt > 0)
                success &= newIndexer.AddSamples(lastAddedPacket, indexers);

            return success;
        }

        // Points has to be added before call
        internal override void RestoreAuto_Prepare(long removePointsAfterIndex)
        {
            // Always throws for the raw layer.
            throw new Exception("This method could be called only for indexers of upper level");
        }

        // Data discontinuity should be filtered before points will be stored to file by concrete layer
        struct Discontinuity
        {
            /// <summary>
            /// Inclusive range of sample indexes to drop; Count is LastIndex - FirstIndex + 1, so
            /// 3..5 counts 3 and a range ending at FirstIndex - 1 counts 0.
            /// </summary>
            public readonly int FirstIndex;
            public readonly int LastIndex;

            public Discontinuity(int firstIndex, int lastIndex)
            {
                FirstIndex = firstIndex;
                LastIndex = lastIndex;
            }

            public int Count
            {
                get { return (LastIndex - FirstIndex) + 1; }
            }
        }

        /// <summary>
        /// Shortens samples in place so no two discontinuity markers stay adjacent: a run of
        /// markers keeps only its last one, and a leading run is dropped entirely when the last
        /// stored point is already a marker. Example: A, D, D, D, B becomes A, D, B.
        /// </summary>
        public void MergeDiscontinuity(DataSample? prevSample, List<DataSample> samples, List<SignalLayerFreeTime> indexers)
        {
            if (samples.Count == 0)
                return;

            List<Discontinuity> groupsToExclude = new List<Discontinuity>();
            int i = 0;

            DataSample curSample = samples[i];
            // Leading run directly after a stored marker: the whole run goes, and the stored last
            // point, here and in the layers above, is overwritten with the run's last marker.
            if (curSample.IsDiscontinuity && prevSample != null)
                if ((curSample = prevSample.Value).IsDiscontinuity)
                {
                    int nextValidSampleIndex = FindValidSample(samples, i);
                    groupsToExclude.Add(new Discontinuity(i, nextValidSampleIndex - 1));
                    ModifyLastSample(samples[nextValidSampleIndex - 1], indexers);
                    i = nextValidSampleIndex;
                }

            // Stops at Count - 2 because each step also reads i + 1; after a run, i jumps to the
            // valid sample, which the ++ then passes over since it is not a marker.
            for (; i < samples.Count - 1; ++i)
            {
                curSample = samples[i];
                if (curSample.IsDiscontinuity)
                    if ((curSample = samples[i + 1]).IsDiscontinuity)
                    {
                        int nextValidSampleIndex = FindValidSample(samples, i + 1);
                        // Drops i through nextValidSampleIndex - 2, keeping the marker just before
                        // the valid sample; if the run reaches the end, the final marker is kept.
                        groupsToExclude.Add(new Discontinuity(i, nextValidSampleIndex - 2));
                        i = nextValidSampleIndex;
                    }
            }

            if (groupsToExclude.Count == 0)
                return;

            // Compacts in one pass: the kept stretch after each group moves down to dest, then the
            // tail is cut. Trace for A, D, D, D, B with group 1..2: dest is 1, indexes 3 and 4
            // move to 1 and 2, and RemoveRange(3, 2) leaves A, D, B.
            int dest = groupsToExclude[0].FirstIndex;
            for (i = 0; i < groupsToExclude.Count; ++i)
            {
                int src = (i + 1 < groupsToExclude.Count) ? groupsToExclude[i + 1].FirstIndex : samples.Count;
                for (int j = (groupsToExclude[i].FirstIndex + groupsToExclude[i].Count); j < src; ++j)
                    samples[dest++] = samples[j];
            }

            samples.RemoveRange(dest, samples.Count - dest);
        }

        /// <summary>
        /// Index of the first non-marker at or after index, or samples.Count if there is none.
        /// </summary>
        static private int FindValidSample(List<DataSample> samples, int index)
        {
            if (!samples[index].IsDiscontinuity)
                return index;

            for (int i = index + 1; i < samples.Count; ++i)
                if (!samples[i].IsDiscontinuity)
                    return i;

            return samples.Count;
        }

        /// <summary>
        /// Overwrites the stored last point with newLastSample, reusing the byte buffer that
        /// GetLastPoint returned. If an upper layer exists, it then receives a one-point range
        /// built from the same sample so its last aggregate changes too.
        /// </summary>
        public void ModifyLastSample(DataSample newLastSample, List<SignalLayerFreeTime> indexers)
        {
            byte[] oldLastSample = _storage.GetLastPoint();
            newLastSample.GetAsByte(ref oldLastSample, 0);
            _storage.ModifyLastPoint(oldLastSample);

            if (indexers.Count > ThisIndexerIndex + 1)
            {
                DataRange compressedSample = new DataPacket_DataSample(new List<DataSample>(1) { newLastSample }).GetRange(0, 1);

                indexers[ThisIndexerIndex + 1].ModifyLastSample(compressedSample, indexers);
            }
        }

        protected virtual SignalLayerFreeTime _CreateNextIndexer(long pointsCountBeforeFirstStoreOverride)
        {
            // A negative override gives the next layer a twentieth of this layer's pre-store
            // count; for example, 100000 gives 5000.
            if (pointsCountBeforeFirstStoreOverride < 0)
                pointsCountBeforeFirstStoreOverride = _PointsCntBeforeFirstStore / 20;

            bool pointsCntWasAutoRestored;
            SignalLayerFreeTime newIndexer;

            // Memory-based data gets a memory-based indexer with no file name, and file storage
            // gets a new file indexer under the same mask; the restored-count flag is not used for
            // a newly created layer.
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
            {
                // In-memory indices supported only for in-memory data!
                newIndexer = new SignalLayerIndexer("", this, LoadReason.CreateMemoryBased, 0, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            }
            else
            {
                newIndexer = new SignalLayerIndexer(FileNameMask, this, LoadReason.CreateNew, pointsCountBeforeFirstStoreOverride, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            }
            return newIndexer;
        }

        /// <summary>
        /// Places the sample's time and value at horizontal screen position screen_x.
        /// </summary>
        static private GraphSample GraphSampleFromDataSample(DataSample sample, int screen_x)
        {
            return new GraphSample(screen_x, new PointD(sample.Time, sample.Value));
        }

        /// <summary>
        /// Widens Point's min and max to include sample. Markers are ignored; a NaN minimum marks
        /// Point as unset, so both extremes take the sample. Otherwise only the extreme the value
        /// passes is moved, together with its time. Example: min 2, max 5 and value 7 move MaxPoint
        /// to (time, 7).
        /// </summary>
        static private void Combine(ref GraphSample Point, ref DataSample sample)
        {
            if (sample.IsDiscontinuity)
                return;

            if (double.IsNaN(Point.MinPoint.Y))
            {
                Point.MinPoint.Y = sample.Value;
                Point.MinPoint.X = sample.Time;
                Point.MaxPoint.Y = sample.Value;
                Point.MaxPoint.X = sample.Time;
                return;
            }

            if (Point.MinPoint.Y > sample.Value)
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
        /// Binary search in [nLeftBorder, nRightBorder) for the first point whose Time is not below
        /// time; an exact match returns at once and may not be the first of equal times. Example:
        /// for times 1, 3, 5, 7 and time 4 from [0, 4), middle 2 (5) sets right to 2, middle 1 (3)
        /// sets left to 2, then middle equals left and 2 is returned.
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            if (_storage.PointsCnt == 0)
                return 0;

            // Extreme or infinite times map straight to the start or past the last point.
            if (time <= double.MinValue) return 0;
            if (time >= double.MaxValue) return _storage.PointsCnt;

            // One sample struct is reinitialized for each probe instead of a new one being
            // constructed.
            DataSample right_samp = new DataSample();
            long middle;
            while (true)
            {
                middle = (nLeftBorder + nRightBorder) / 2;

                // A middle past the stored points is returned unchanged.
                if (middle >= _storage.PointsCnt) return middle;

                byte[] bytes = _storage.GetPointInternal(middle);
                if (bytes == null)
                    throw new FileLoadException();

                right_samp.Reinit(bytes);

                // The range is down to one candidate: the answer is that point, or the one after
                // it when it lies before time.
                if (middle == nLeftBorder)
                {
                    if (right_samp.Time < time)
                        nLeftBorder = middle + 1;
                    return nLeftBorder;
                }

                if (right_samp.Time < time)
                    nLeftBorder = middle + 1;
                else if (right_samp.Time > time)
                    nRightBorder = middle;
                else break;
            }

            return middle;
        }

        /// <summary>
        /// Fills data with up to count points from fromIndex, resizing the caller's array. It
        /// returns true in every case, including a start that is negative or past the end, which
        /// yields an empty array.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, ref DataSample[] data)
        {
            // Special case for empty signals
            if (fromIndex >= ThisIndexerPointsCnt || fromIndex < 0)
            {
                Array.Resize(ref data, 0);
                return true;
            }

            // If fromIndex + count > signalPointsCount. Example (0 + 5 > 4)
            if (fromIndex + count > ThisIndexerPointsCnt)
                count = (int)(ThisIndexerPointsCnt - fromIndex);

            Array.Resize(ref data, count);

            FileMapperStorage.PointerInFile iterator = _storage.GetPointIterator(fromIndex);

            byte[] bytes;
            for (int i = 0; i < count; ++i)
            {
                // Reads and then advances; if the iterator cannot move on, the loop stops early
                // and the remaining entries keep whatever Array.Resize left in them.
                iterator.GetCurPoint(out bytes);
                data[i].Reinit(bytes);

                if (!iterator.MoveNext())
                    break;
            }

            return true;
        }

        public override bool Store(bool setReadonly)
        {
            // Without storage nothing is written and false is returned.
            if (_storage == null) return false;
            return _storage.StoreFile(setReadonly);
        }

        public override bool ExportToFile(string fileNameMask, Libraries.Signals.SignalType type)
        {
            // Memory, FreeTime and SingleValues are always added to the caller's flags, and the
            // mask gets this layer's index the same way as in the constructor.
            type |= Libraries.Signals.SignalType.Memory | Libraries.Signals.SignalType.FreeTime | Libraries.Signals.SignalType.SingleValues;
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");

            return _storage.ExportToFile(fileNameMask, type);
        }
    }

    /// <summary>
    /// Raw layer of a probabilistic signal: storage always carries the ProbabilityRanges flag, and
    /// upper layers are SignalLayerProbValIndexer instances.
    /// </summary>
    public class SignalLayerLowInProbablSignal : SignalLayerLow
    {
        internal SignalLayerLowInProbablSignal(string FileNameMask, LoadReason reason, int pointsCntBeforeFirstStore,
            IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, reason, true, pointsCntBeforeFirstStore, errReger, out pointsCntWasAutoRestored)
        { }

        protected override SignalLayerFreeTime _CreateNextIndexer(long pointsCountBeforeFirstStoreOverride)
        {
            // Same rules as the base method, but the new layer is a SignalLayerProbValIndexer
            // created with its boolean argument false.
            if (pointsCountBeforeFirstStoreOverride < 0)
                pointsCountBeforeFirstStoreOverride = _PointsCntBeforeFirstStore / 20;

            bool pointsCntWasAutoRestored;
            SignalLayerFreeTime newIndexer;

            if (Storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
            {
                // In-memory indices supported only for in-memory data!
                newIndexer = new SignalLayerProbValIndexer("", this, LoadReason.CreateMemoryBased,
                                                           false, 0, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            }
            else
            {
                newIndexer = new SignalLayerProbValIndexer(FileNameMask, this, LoadReason.CreateNew,
                                                           false, pointsCountBeforeFirstStoreOverride, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            }
            return newIndexer;
        }
    }

}
