/*
 * Holds level 0 of the multi-level time index: one raw DataSampleProb per point, kept in memory or
 * in a mapped file. AddSamples collapses runs of discontinuity markers in each incoming packet,
 * which may rewrite the stored last sample, appends what remains and hands the packet to level 1.
 * Once 20000 points are reached it creates that level from all stored samples.
 * SignalLayerProbValIndexer levels call CreateDataRangeProb and FindPointIndexByTime here to
 * finish their searches at single-sample resolution, and GetTableData reads index slices. Callers
 * must keep this layer at position 0 of the Indexers list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GraphComponent.Signal
{
    public class SignalLayerProbValLow : SignalLayerFreeTime
    {
        /// <summary>
        /// Raw samples of level 0, in memory or file-mapped.
        /// </summary>
        private readonly FileMapperStorage_DataSampleProb _storage;

        protected override FileMapperStorage _Storage
        {
            get 
            {
                return _storage;
            }
        }

        /// <summary>
        /// The raw layer always has level index 0.
        /// </summary>
        internal SignalLayerProbValLow(string FileNameMask, LoadReason reason, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
        {
            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.CreateNewMemoryStorage();
            }
            else
            {
                const string SignalAddress = "{0}";
                string fname = this.FileNameMask.Replace(SignalAddress, ThisIndexerIndex.ToString("0") + SignalAddress);
                SignalType signalType = SignalType.FreeTimeProbVal;
                if (reason == LoadReason.CreateNew)
                {
                    Exception ex;
                    // A creation failure is reported through the registrator, if there is one,
                    // instead of being thrown.
                    _storage = FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.CreateNewFileMappingStorage(fname, signalType, pointsCntBeforeFirstStore, out ex);
                    if ((ex != null) && (errReger != null))
                        errReger.RaiseFileAccessError(this, ex);
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.OpenMappingStorage(fname, true, signalType, pointsCntBeforeFirstStore);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage<DataSampleProb, FileMapperStorage_DataSampleProb>.OpenMappingStorage(fname, false, signalType, 0);
            }

            _storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            _storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
        }

        /// <summary>
        /// At level 0 the own point count is the base count.
        /// </summary>
        public override long FullPointsCnt
        {
            get { return ThisIndexerPointsCnt; }
        }

        /// <summary>
        /// A null read from storage becomes a FileLoadException.
        /// </summary>
        internal DataSampleProb GetSample(long index)
        {
            byte[] data = _storage.GetPoint(index);
            if (data == null)
                throw new FileLoadException();
            return new DataSampleProb(data);
        }

        /// <summary>
        /// Counts the levels needed by dividing by 20 and rounding up until fewer than 20000 points
        /// remain. Example: 500000 gives 25000 and then 1250, which returns 3.
        /// </summary>
        public override int GetNeededIndexersCnt()
        {
            int cnt = 1;
            long ptsCnt = ThisIndexerPointsCnt;
            while (ptsCnt >= 20000)
            {
                // Rounds up, so a partial last group still needs a point of its own.
                ptsCnt = ptsCnt / 20 + (((ptsCnt % 20) > 0) ? (uint)1 : 0);
                cnt++;
            }
            return cnt;
        }

        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            return new DataRange(CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound));
        }

        /// <summary>
        /// Merges the samples with x_left.Value &lt;= Time &lt; x_right.Value, scanning from
        /// LeftSearchIndex. RightSearchIndex is set to the first index not taken, so a following
        /// query can start there.
        /// </summary>
        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;
            // An empty layer or a start past the end gives an empty range with NoPointsFound still
            // true.
            if ((ThisIndexerPointsCnt == 0) || (RightSearchIndex >= ThisIndexerPointsCnt))
                return new DataRangeProb();

            FileMapperStorage_DataSampleProb.PointerInFile pip = _storage.GetPointIterator(RightSearchIndex);
            DataSampleProb sample = DataSampleProb.Discontinuity;

            if (!pip.GetCurPoint(ref sample))
                return DataRangeProb.CreateNaN();
            while (sample.Time < x_left.Value)
            {
                if (!pip.GetNextPoint(ref sample))
                {
                    // Every remaining sample lies before x_left, so the search index moves to the
                    // end.
                    RightSearchIndex = ThisIndexerPointsCnt;
                    return DataRangeProb.CreateNaN();
                }
            }
            // No sample falls inside the interval, and the next query resumes at this sample.
            if (sample.Time >= x_right.Value)
            {
                RightSearchIndex = pip.CurIndex;
                return new DataRangeProb();
            }

            DataRangeProb drp = new DataRangeProb(sample);

            while (true)
            {
                if (!pip.GetNextPoint(ref sample))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    break;
                }
                // The right bound is exclusive, so the first sample at or after it ends the scan.
                if (sample.Time >= x_right.Value)
                {
                    RightSearchIndex = pip.CurIndex;
                    break;
                }
                drp.Union(ref sample);
            }
            NoPointsFound = false;
            return drp;
        }

        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> Indexers)
        {
            // Only packets of raw probability samples are accepted; any other packet returns false
            // and stores nothing.
            DataPacket_DataSampleProb dps = samples as DataPacket_DataSampleProb;
            if (dps == null)
                return false;

            if (dps.PointsCnt == 0)
                return true;

            // The stored last sample lets a leading discontinuity marker merge with a marker that
            // is already stored.
            DataSampleProb? oldLastSample = null;
            if (_storage.PointsCnt > 0)
                oldLastSample = new DataSampleProb(_storage.GetLastPoint());

            DataSampleProb? newLastSample;
            // The list is edited in place, and dps is the same object as samples, so the packet
            // forwarded below already holds the merged list.
            MergeDiscontinuity(dps._data, oldLastSample, out newLastSample);

            // The stored last sample is rewritten, and the change pushed upward, before anything
            // new is appended.
            if (newLastSample != null)
                LastSampleModification(newLastSample.Value, Indexers);

            // The packet held only markers that were merged away.
            if (dps._data.Count == 0)
                return true;

            bool finalVal = _storage.AddPoints(dps._data);

            if (Indexers.Count > 1)
            {
                finalVal &= Indexers[1].AddSamples(samples, Indexers);
            }
            else
            {
                // создаём новый индексатор
                if (_storage.PointsCnt < 20000)
                    return finalVal;

                // данных теперь не 20к. Их нужно уменьшить, сделать "стартовый" уровень и создать новый индексатор
                List<DataSampleProb> oldSamples = new List<DataSampleProb>((int)_storage.PointsCnt);
                // Samples stored before this call appended dps.
                int oldSamplesCnt = (int)_storage.PointsCnt - samples.PointsCnt;
                if (oldSamplesCnt > 0)
                {
                    // Page unloading stays blocked while the whole storage is read, and is
                    // released in finally.
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        FileMapperStorage_DataSampleProb.PointerInFile pip = _storage.GetPointIterator(0);
                        byte[] curBytes;
                        if (!pip.GetCurPoint(out curBytes))
                            throw new FileLoadException();
                        oldSamples.Add(new DataSampleProb(curBytes, 0));

                        for (int i = 1; i < oldSamplesCnt; i++)
                        {
                            if (!pip.GetNextPoint(out curBytes))
                                throw new FileLoadException();
                            oldSamples.Add(new DataSampleProb(curBytes));
                        }
                    }
                    finally
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                    }
                }
                DataPacket_DataSampleProb fromOldSamples = new DataPacket_DataSampleProb(oldSamples);
                // Old samples go in first and the new packet second, so level 1 receives every
                // point in order.
                SignalLayerProbValIndexer newIndexer = _CreateNextIndexer();
                Indexers.Add(newIndexer);
                finalVal &= newIndexer.AddSamples(fromOldSamples, Indexers);

                finalVal &= newIndexer.AddSamples(dps, Indexers);
            }
            return finalVal;
        }

        /// <summary>
        /// An inclusive range of sample indices to drop; for example FirstIndex 1 and LastIndex 2
        /// give Count 2.
        /// </summary>
        struct Discontinuity
        {
            public readonly int FirstIndex;
            public readonly int LastIndex;

            public Discontinuity(int firstIndex, int lastIndex)
            {
                FirstIndex = firstIndex;
                LastIndex = lastIndex;
            }

            public int Count
            {
                get { return LastIndex - FirstIndex + 1; }
            }
        }

        /// <summary>
        /// Shrinks each run of consecutive discontinuity markers to its last marker. Example: [A,
        /// D, D, D, B] becomes [A, D, B]. A leading run that follows a stored marker is dropped
        /// entirely, and newPrevSample then holds the run's last marker for overwriting the stored
        /// one.
        /// </summary>
        public static void MergeDiscontinuity(List<DataSampleProb> samples, DataSampleProb? oldPrevSample, out DataSampleProb? newPrevSample)
        {
            newPrevSample = null;
            if (samples.Count == 0)
                return;

            List<Discontinuity> ListOfDiscontinuity = new List<Discontinuity>();
            int i = 0;
            DataSampleProb srcSample = samples[i];
            
            if (srcSample.IsDiscontinuity && oldPrevSample != null)
            {
                srcSample = oldPrevSample.Value;
                if (srcSample.IsDiscontinuity)
                {
                    int firstGoodSample = FindValidSample(samples, i);
                    ListOfDiscontinuity.Add(new Discontinuity(i,firstGoodSample-1));
                    // Example: a stored marker followed by [D, D, B] drops indices 0 and 1, leaves
                    // [B] and returns samples[1] as the new stored last sample.
                    newPrevSample = samples[firstGoodSample - 1];
                    i = firstGoodSample;
                }
            }

            for (; i < (samples.Count - 1); i++)
            {
                // поиск разрывов
                srcSample = samples[i];
                if (srcSample.IsDiscontinuity)
                {
                    srcSample = samples[i + 1];
                    if (srcSample.IsDiscontinuity)
                    {
                        int firstGoodSample = FindValidSample(samples, i + 1);  // это индекс первого нормального (не разрыва)
                        // The range ends at firstGoodSample - 2, so the run's last marker at
                        // firstGoodSample - 1 is kept.
                        ListOfDiscontinuity.Add(new Discontinuity(i,firstGoodSample - 2));
                        // Scanning resumes past the first normal sample, which cannot start a run.
                        i = firstGoodSample;
                        // то есть каждый новый элемент - это ТОЧКА с первым нормальным после разрыва (а не разрыв)
                    }
                }
            }

            if (ListOfDiscontinuity.Count == 0)
                return;

            // j is the write position for compaction; everything before the first dropped range
            // stays where it is.
            int j = ListOfDiscontinuity[0].FirstIndex;

            for (i = 0; i < ListOfDiscontinuity.Count; i++)
            {
                // копируем все данные от индекса последнего разрыва + 1 до индекса начала след разрыва - 1
                int indexBegin = ((i + 1) >= ListOfDiscontinuity.Count) ? (samples.Count) : ListOfDiscontinuity[i + 1].FirstIndex;
                int tmpInd = ListOfDiscontinuity[i].FirstIndex + ListOfDiscontinuity[i].Count;
                while (tmpInd < indexBegin)
                    samples[j++] = samples[tmpInd++];
            }

            samples.RemoveRange(j, samples.Count - j); // обрезаем цепочку точек
        }

        /// <summary>
        /// Returns index itself if it is not a marker; otherwise the first later non-marker, or
        /// samples.Count when none follows.
        /// </summary>
        private static int FindValidSample(List<DataSampleProb> samples, int index)
        {
            if (!samples[index].IsDiscontinuity)
                return index;

            int retIndex = index + 1;

            for (; retIndex < samples.Count; retIndex++)
                if (!samples[retIndex].IsDiscontinuity)
                    break;

            return retIndex;
        }

        /// <summary>
        /// Overwrites the stored last sample, reusing the byte buffer returned by GetLastPoint,
        /// then passes the new sample to level 1 as a one-point range.
        /// </summary>
        public void LastSampleModification(DataSampleProb newLastSample, List<SignalLayerFreeTime> Indexers)
        {
            byte[] data = _storage.GetLastPoint();
            DataSample oldLastSample = new DataSample(data, 0);
            newLastSample.GetAsByte(ref data, 0);

            _storage.ModifyLastPoint(data);

            if (Indexers.Count > (ThisIndexerIndex + 1))
            {
                DataRangeProb drpNewLastSample = new DataPacket_DataSampleProb(new List<DataSampleProb>(new DataSampleProb[] { newLastSample })).GetRangeProb(0, 1);
                Indexers[ThisIndexerIndex + 1].ModifyLastSample(drpNewLastSample, Indexers);
            }
        }

        /// <summary>
        /// New levels always use the same storage mode as this layer and mark level 0 as holding
        /// probability samples; a file-based level reserves one twentieth of this layer's initial
        /// capacity.
        /// </summary>
        protected virtual SignalLayerProbValIndexer _CreateNextIndexer()
        {
            if(_storage.CurMode==FileMapperStorage.Mode.MemoryBased)
                return new SignalLayerProbValIndexer("", this, LoadReason.CreateMemoryBased, true, 0, _fileAccessErrRegistrator);
            else
                return new SignalLayerProbValIndexer(FileNameMask, this, LoadReason.CreateNew, true, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);
        }

        /// <summary>
        /// Binary search within [nLeftBorder, nRightBorder) for a sample whose Time equals time, or
        /// else for the first sample with a later Time. Example: with left 4 and right 5, it
        /// returns 5 if sample 4 is earlier than time, and 4 otherwise.
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            if (_storage.PointsCnt == 0)
                return 0;

            if (time <= double.MinValue)
                return 0;

            if (time >= double.MaxValue)
                return _storage.PointsCnt;

            DataSampleProb ps = DataSampleProb.Discontinuity;
            long i;
            while (true)
            {
                i = (nLeftBorder + nRightBorder) / 2;
                // A midpoint past the stored data is returned as it is.
                if (i >= _storage.PointsCnt)
                    return i;

                byte[] data = _storage.GetPoint(i);
                if (data == null)
                    throw new FileLoadException();

                ps.Reinit(data);
                // With one candidate left, the answer is that candidate or the index after it.
                if (i == nLeftBorder)
                {
                    if (ps.Time < time)
                        nLeftBorder = i + 1;
                    return nLeftBorder;
                }
                else if (ps.Time < time)
                    nLeftBorder = i + 1;
                else if (ps.Time > time)
                    nRightBorder = i;
                else
                    break;
            }
            return i;
        }

        /// <summary>
        /// Copies up to count samples starting at fromIndex as plain time/value pairs, with the
        /// value chosen by valueType. A start equal to the count or out of range gives an empty
        /// array and still returns true.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, RequestGoal valueType, ref DataSample[] data)
        {
            if (fromIndex == ThisIndexerPointsCnt)
            {
                Array.Resize<DataSample>(ref data, 0);
                return true;
            }
            if (fromIndex < 0 || fromIndex > ThisIndexerPointsCnt)
            {
                Array.Resize<DataSample>(ref data, 0);
                return true;
            }
            // The slice is clipped to the data. Example: count 100 from index 990 of 1000 samples
            // gives 10.
            if (fromIndex + count > ThisIndexerPointsCnt)
                count = (int)(ThisIndexerPointsCnt - fromIndex);

            Array.Resize<DataSample>(ref data, count);
            FileMapperStorage_DataSampleProb.PointerInFile pip = _storage.GetPointIterator(fromIndex);

            {
                byte[] bytearray;
                for (int i = 0; i < count; i++)
                {
                    pip.GetCurPoint(out bytearray);
                    DataSampleProb sample = new DataSampleProb(bytearray);
                    data[i] = new DataSample(sample.Time, sample.Value(valueType));

                    // If the iterator cannot advance, the loop stops and the remaining slots keep
                    // the values Resize left in them.
                    if (!pip.MoveNext())
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Same slicing rules as the other overload, but the raw probability samples are filled in
        /// place with Reinit.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, ref DataSampleProb[] data)
        {
            if (fromIndex == ThisIndexerPointsCnt)
            {
                Array.Resize<DataSampleProb>(ref data, 0);
                return true;
            }
            if (fromIndex < 0 || fromIndex > ThisIndexerPointsCnt)
            {
                Array.Resize<DataSampleProb>(ref data, 0);
                return true;
            }
            if (fromIndex + count > ThisIndexerPointsCnt)
                count = (int)(ThisIndexerPointsCnt - fromIndex);

            Array.Resize<DataSampleProb>(ref data, count);
            FileMapperStorage_DataSampleProb.PointerInFile pip = _storage.GetPointIterator(fromIndex);
            {
                byte[] bytearray;
                for (int i = 0; i < count; i++)
                {
                    pip.GetCurPoint(out bytearray);
                    data[i].Reinit(bytearray);

                    if (!pip.MoveNext())
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false when there is no storage; otherwise the storage reports the result.
        /// </summary>
        public override bool Store(bool setReadonly)
        {
            if (_storage == null)
                return false;
            return _storage.StoreFile(setReadonly);
        }

        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            const string SignalAddress = "{0}";
            // An export always carries the memory and FreeTimeProbVal flags in addition to the
            // caller's flags.
            type |= (SignalType.Memory | SignalType.FreeTimeProbVal);
            fileNameMask = fileNameMask.Replace(SignalAddress, ThisIndexerIndex.ToString("0") + SignalAddress);
            return _storage.ExportToFile(fileNameMask, type);
        }
    }
}
