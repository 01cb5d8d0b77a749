/*
 * Holds the finest layer of a free-time signal of DataSampleProb points, kept in memory or in
 * mapped files, and feeds coarser indexer layers stacked above it. AddSamples collapses runs of
 * discontinuity markers and appends the points. It then passes the same packet to indexers[1] or,
 * once 20000 points are stored, creates that layer and copies all stored points into it. Reads
 * fold the points of a time window from a cursor index, binary-search an index by time, or copy
 * rows out. The shared indexers list is addressed by level, with the next layer at
 * indexers[ThisIndexerIndex + 1].
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

#endregion

namespace Libraries.Signals
{
    public class SignalLayerProbValLow : SignalLayerFreeTime
    {
        /// <summary>
        /// абстракция хранилища сэмплов
        /// </summary>
        readonly FileMapperStorage_DataSampleProb _storage;
        public override FileMapperStorage Storage { get { return _storage; } }
        internal SignalLayerProbValLow(string FileNameMask, LoadReason reason, long pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
        {
            Debug.Assert(FileNameMask != null);

            long recoveredPointsCnt = 0;
            
            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage_DataSampleProb.CreateNewMemoryStorage();
            }
            else
            {
                // Each layer gets its own file names by putting its index before the placeholder.
                // With index 0, a mask like data_{0}.bin becomes data_0{0}.bin, leaving {0} in the
                // mask passed to the storage.
                string fileNameMask_ = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
                const SignalType flags = SignalType.FreeTimeProbVal;
                if (reason == LoadReason.CreateNew)
                {
                    _storage = FileMapperStorage_DataSampleProb.CreateNewFileMappingStorage(fileNameMask_, flags, pointsCntBeforeFirstStore, out var exc);
                    // Errors while creating the files are reported only when a registrator was
                    // given, and construction continues with the storage that was returned.
                    if (exc != null && errReger != null) errReger.RaiseFileAccessError(this, exc);
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage_DataSampleProb.OpenMappingStorage(fileNameMask_, true, flags, pointsCntBeforeFirstStore, out recoveredPointsCnt);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage_DataSampleProb.OpenMappingStorage(fileNameMask_, false, flags, 0, out recoveredPointsCnt);
            }
            // Only the open paths can set a recovered point count, so memory-based and newly
            // created layers always report false.
            pointsCntWasAutoRestored = recoveredPointsCnt != 0;

            _storage.OnNeedAdditionalInfoForHeader += _storage_OnNeedAdditionalInfoForHeader;
            _storage.OnFileAccessError += _storage_OnFileAccessError;
        }

        public override long FullPointsCnt { get { return ThisIndexerPointsCnt; } }
        public override int LastPointCompression { get { return 1; } }

        /// <summary>
        /// чтение одного определённого сэмпла по индексу
        /// </summary>
        /// <param name="index"></param>
        /// <param name="assumeOptimizedLockCall">если вызов заведомо идёт под блокировкой, используем GetPointInternal, чтобы не блокировать повторно</param>
        /// <returns></returns>
        internal DataSampleProb GetSample(long index, bool assumeOptimizedLockCall)
        {
            var ret = assumeOptimizedLockCall
                ? _storage.GetPointInternal(index)
                : _storage.GetPoint(index);
            // A null buffer means the point could not be read, so the method throws rather than
            // return an empty sample.
            if (ret == null) throw new FileLoadException();
            return new DataSampleProb(ret);
        }

        public override int GetNeededIndexersCnt()
        {
            int cnt = 1;
            long pcnt = ThisIndexerPointsCnt;
            // Each upper layer holds a twentieth of the one below, rounded up, and a layer is
            // counted while the count is still at least 20000. For example, 500000 points become
            // 25000 (2 layers), then 1250 (3 layers), so the result is 3 including this one.
            while (pcnt >= 20000)
            {
                pcnt = pcnt / 20 + (uint)((pcnt % 20) > 0 ? 1 : 0);
                cnt++;
            }
            return cnt;
        }

        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            // Builds the full probabilistic range, then keeps only its span and extremes through
            // the DataRange(DataRangeProb) constructor.
            return new DataRange(CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound));
        }

        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            // RightSearchIndex works as a cursor: it ends on the first index not consumed, so the
            // next call for the following window can pass it as LeftSearchIndex. An empty layer or
            // a start past the end returns a default range with NoPointsFound still true.
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;

            if (ThisIndexerPointsCnt == 0 || RightSearchIndex >= ThisIndexerPointsCnt)
                return new DataRangeProb();

            var pi = _storage.GetPointIterator(RightSearchIndex);
            var sample = DataSampleProb.Discontinuity;

            if (!pi.GetCurPoint(ref sample)) return DataRangeProb.CreateNaN();

            // Skips points before the window. Running out of points puts the cursor at the end and
            // returns NaN.
            while (sample.Time < x_left.Value)
                if (!pi.GetNextPoint(ref sample))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    return DataRangeProb.CreateNaN();
                }

            if (sample.Time >= x_right.Value)
            { // в заданном диапазоне времен нет ни одной точки
                // можно быстро выйти, не проверяя значения до конца диапазона
                RightSearchIndex = pi.CurIndex;
                return new DataRangeProb();
            }

            // начинаем диапазон с первого подходящего сэмпла
            var range = new DataRangeProb(sample);
            // The window is half-open: a point with time >= x_right stops the fold and is left for
            // the next call. For example, with times 0..4, x_left 1, x_right 3 and start 0, points
            // 1 and 2 are folded and the cursor ends at index 3.
            while (true)
            {
                if (!pi.GetNextPoint(ref sample))
                {
                    RightSearchIndex = ThisIndexerPointsCnt;
                    break;
                }
                if (sample.Time >= x_right.Value)
                {
                    RightSearchIndex = pi.CurIndex;
                    break;
                }
                range.Union(ref sample);
            }

            NoPointsFound = false;
            return range;
        }

        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> indexers)
        {
            // Only DataSampleProb packets belong in this layer. Any other packet is refused with
            // false, and an empty one succeeds without touching storage.
            var samples_ = samples as DataPacket_DataSampleProb;
            if (samples_ == null) return false;
            if (samples_.PointsCnt == 0) return true;
            DataSampleProb? prevSample = null;
            // The last stored point lets a marker run that ended an earlier packet absorb the
            // markers at the head of this one.
            if (_storage.PointsCnt > 0)
            {
                prevSample = new DataSampleProb(_storage.GetLastPoint());
            }

            MergeDiscontinuity(prevSample, samples_.Data, indexers);
            if (samples_.Data.Count == 0) return true;
            // MergeDiscontinuity can shrink the list in place, and PointsCnt was fixed when the
            // packet was built, so a new packet is made to carry the true count to the storage and
            // upper layers.
            if (samples_.PointsCnt != samples_.Data.Count)
                samples = samples_ = new DataPacket_DataSampleProb(samples_.Data);

            bool res = _storage.AddPoints(samples_.Data);

            // In in-place restore mode, points go only into this storage and no upper layer is
            // updated.
            if (_storage.InplaceRestoreModeActivated)
                return res;

            // When an upper layer already exists, the same packet goes to indexers[1] so it
            // receives exactly the points just stored here.
            if (indexers.Count > 1)
            {
                res &= indexers[1].AddSamples(samples_, indexers);
                return res;
            }

            // The first time the threshold is reached, the next layer is created and back-filled.
            // The -1 asks _CreateNextIndexer for its default store threshold.
            if (_storage.PointsCnt >= 20000)
            {
                res &= _CreateAndFillNextLevelIndexer(samples_, indexers, -1);
            }

            return res;
        }


        protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFreeTime> indexers)
        {
            // The list is reused across chunks and sized for at most one chunk.
            List<DataSampleProb> samples = new List<DataSampleProb>((int)Math.Min(1000000, _storage.PointsCnt));
            bool res=true;

            FileMapperStorage.PointerInFile pi = null;
            var nextLayerIndexer = indexers[ThisIndexerIndex + 1];

            // Points are copied in chunks of 1000000, so no packet holds more. For example,
            // 2500000 points become packets of 1000000, 1000000 and 500000.
            for (long start = 0; start < pointsCnt; start += 1000000)
            {
                // Page unloading is held off while a chunk is read and is always released in
                // finally, even when a read throws.
                FileMapperCache.Inst.LockPageUnload();
                int len = (int)Math.Min(pointsCnt - start, 1000000);
                try
                {
                    samples.Clear();
                    bool firstChunk = pi == null;
                    if (firstChunk) pi = _storage.GetPointIterator(fromPoint);
                    byte[] buffer;
                    // A failed read aborts the copy with FileLoadException, after earlier chunks
                    // have already been added to the next layer.
                    if (!(firstChunk ? pi.GetCurPoint(out buffer) : pi.GetNextPoint(out buffer)))
                        throw new FileLoadException();
                    samples.Add(new DataSampleProb(buffer));
                    // Starts at 1 because the chunk's first point was already added above; only the
                    // first chunk's first point is read with GetCurPoint, the rest with GetNextPoint.
                    for (int i = 1; i != len; i++)
                    {
                        if (!pi.GetNextPoint(out buffer)) throw new FileLoadException();
                        samples.Add(new DataSampleProb(buffer));
                    }

                    var packet = new DataPacket_DataSampleProb(samples);
                    res &= nextLayerIndexer.AddSamples(packet, indexers);
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            return res;
        }

        internal override bool _CreateAndFillNextLevelIndexer(DataPacketFreeTime lastAddedPacket, List<SignalLayerFreeTime> indexers, long pointsBeforeFirstStore)
        {
            bool res=true;

            // The last packet is already in this storage, so it is left out of the copy and added
            // afterwards. For example, 20500 stored points and a 600-point packet copy 19900
            // points, then add the 600, keeping order and adding each point once.
            long pointsCntInPrevIndexer = _storage.PointsCnt;
            if (lastAddedPacket != null) pointsCntInPrevIndexer -= lastAddedPacket.PointsCnt;
            var indexer = _CreateNextIndexer(pointsBeforeFirstStore);
            // The new layer must be in the list before copying, because
            // _AddPointsFromThisLayerToNextLayer finds it at ThisIndexerIndex + 1. That lookup
            // lands on it only when this layer is currently the last entry.
            indexers.Add(indexer);
            // The new layer inherits in-place restore mode so it is filled the same way this layer
            // is.
            if (Storage.InplaceRestoreModeActivated)
            {
                indexer.Storage.InplaceRestoreModeActivated = true;
            }
            res &= _AddPointsFromThisLayerToNextLayer(0, pointsCntInPrevIndexer, indexers);
            if (lastAddedPacket != null && lastAddedPacket.PointsCnt > 0)
                res &= indexer.AddSamples(lastAddedPacket, indexers);
            
            return res;
        }

        internal override void RestoreAuto_Prepare(long removePointsAfterIndex)
        {
            throw new Exception("This method could be called only for indexers of upper level");
        }


        /// <summary>
        /// An inclusive index range of packet samples that MergeDiscontinuity drops.
        /// </summary>
        private struct Discontinuity
        {
            public readonly int FirstIndex;
            public readonly int LastIndex;

            public Discontinuity(int firstIndex, int lastIndex)
            {
                FirstIndex = firstIndex;
                LastIndex = lastIndex;
            }

            public int Count { get { return LastIndex - FirstIndex + 1; } }
        }

        public void MergeDiscontinuity(DataSampleProb? prevSample, List<DataSampleProb> samples, List<SignalLayerFreeTime> indexers)
        {
            // объединяем подрят идущие маркеры разрыва в один, а также, если после последовательности маркеров идёт точно такой же маркер, он тоже объединяется
            if (samples.Count == 0) return;
            List<Discontinuity> toRemove = new List<Discontinuity>();
            int i = 0;
            // The packet opens with markers and the stored last point is also a marker, so all
            // leading markers are dropped and the stored point is overwritten with the last of
            // them. For example, [M1, M2, S] after a stored marker removes indices 0–1 and writes
            // M2 over the stored point.
            if (samples[i].IsDiscontinuity && prevSample.HasValue && prevSample.Value.IsDiscontinuity)
            { // последний сохранённый сэмпл - тоже маркер разрыва, объединяем с ним
                int endDiscretePos = FindValidSample(samples, i);
                toRemove.Add(new Discontinuity(i, endDiscretePos - 1));
                LastSampleModification(samples[endDiscretePos - 1], indexers);
                i = endDiscretePos;
            }
            // Inside the packet, a run of two or more markers keeps only its last marker. For
            // example, [S, M, M, M, S2] gives endDiscretePos 4 and removes indices 1–2. Setting i
            // to the real sample is harmless, because the loop's i++ then skips a point that
            // cannot start a run.
            for (; i < samples.Count - 1; i++)
                if (samples[i].IsDiscontinuity && samples[i + 1].IsDiscontinuity)
                { // найдена последовательность маркеров разрыва подряд
                    int endDiscretePos = FindValidSample(samples, i + 1);
                    toRemove.Add(new Discontinuity(i, endDiscretePos - 2));
                    i = endDiscretePos;
                }
            if (toRemove.Count == 0) return;

            // удаляем найденные последовательности маркеров разрыва, не трогая последние маркеры разрыва в них
            int dest = toRemove[0].FirstIndex;
            // Compacts in one pass: dest moves forward while each span between removals is shifted
            // down, then the tail is cut. In the example above, indices 3 and 4 move to 1 and 2,
            // giving [S, M, S2].
            for (i = 0; i < toRemove.Count; i++)
            {
                int srcEnd = i + 1 < toRemove.Count ? toRemove[i + 1].FirstIndex : samples.Count;
                int src = toRemove[i].FirstIndex + toRemove[i].Count;
                while (src < srcEnd)
                    samples[dest++] = samples[src++];
            }
            // When every sample was a marker following a stored marker, this leaves the list
            // empty, which AddSamples treats as finished.
            samples.RemoveRange(dest, samples.Count - dest);
        }

        /// <summary>
        /// Returns the first index at or after index that holds a real sample, or samples.Count
        /// when only markers remain.
        /// </summary>
        static int FindValidSample(List<DataSampleProb> samples, int index)
        {
            if (!samples[index].IsDiscontinuity) return index;
            for (int i = index + 1; i < samples.Count; i++)
                if (!samples[i].IsDiscontinuity) return i;
            return samples.Count;
        }

        public void LastSampleModification(DataSampleProb newLastSample, List<SignalLayerFreeTime> Indexers)
        {
            var sampleBuf = _storage.GetLastPoint();
            var origLastSample = new DataSample(sampleBuf, 0);
            // The stored bytes are overwritten in place with the new sample's encoding, then
            // written back as the last point.
            newLastSample.GetAsByte(ref sampleBuf, 0);
            _storage.ModifyLastPoint(sampleBuf);

            // The upper layer keeps an aggregate of this point, so it gets a one-sample
            // DataRangeProb, built the same way as for packets, to replace its own last entry.
            if (Indexers.Count > ThisIndexerIndex + 1)
            {
                var data_packet = new DataPacket_DataSampleProb(new List<DataSampleProb>(1) { newLastSample });
                var new_sample = data_packet.GetRangeProb(0, 1);
                Indexers[ThisIndexerIndex + 1].ModifyLastSample(new_sample, Indexers);
            }
        }

        protected virtual SignalLayerProbValIndexer _CreateNextIndexer(long pointsCountBeforeFirstStoreOverride)
        {
            // A negative override falls back to a twentieth of this layer's threshold, in line
            // with the 20-to-1 point ratio between layers. For example, 1000000 gives 50000.
            if (pointsCountBeforeFirstStoreOverride < 0) pointsCountBeforeFirstStoreOverride = _PointsCntBeforeFirstStore/20;
            bool pointsCntWasAutoRestored;
            // A memory-based layer gets a memory-based indexer with no file mask; otherwise new
            // files are created under this layer's mask.
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
            {
                return new SignalLayerProbValIndexer("", this, LoadReason.CreateMemoryBased, true, 0, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            }
            else
            {
                return new SignalLayerProbValIndexer(FileNameMask, this, LoadReason.CreateNew, true, pointsCountBeforeFirstStoreOverride, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            }
        }

        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            // Empty storage and the extreme times short-circuit to the start or the end index
            // without reading any point.
            if (_storage.PointsCnt == 0) return 0;
            if (time <= double.MinValue) return 0;
            else if (time >= double.MaxValue) return _storage.PointsCnt;

            DataSampleProb nextSample = DataSampleProb.Discontinuity;
            while (true)
            {
                // Binary search over [nLeftBorder, nRightBorder) with ascending times returns an
                // index holding exactly time, or the index where time would be inserted. For
                // example, with times 0, 10, 20, 30 and time 15: mid 2 moves right to 2, mid 1
                // moves left to 2, then mid equals left and 2 is returned.
                long halfNum = (nLeftBorder + nRightBorder)/2;
                if (halfNum >= _storage.PointsCnt) return halfNum; // нельзя сделать чекпоинт в самом конце файла
                // GetPointInternal is the read that the GetSample comment reserves for calls
                // already made under the lock.
                var buffer = _storage.GetPointInternal(halfNum);
                if (buffer == null) throw new FileLoadException();
                nextSample.Reinit(buffer);
                if (halfNum == nLeftBorder)
                {
                    if (nextSample.Time < time) nLeftBorder = halfNum + 1;
                    return nLeftBorder;
                }
                if (nextSample.Time < time) nLeftBorder = halfNum + 1;
                else if (nextSample.Time > time) nRightBorder = halfNum;
                else return halfNum;
            }
        }

        internal bool GetTableData(long fromIndex, int count, RequestGoal valueType, ref DataSample[] data)
        {
            // A start at the end or outside the layer yields an empty array and still reports
            // success.
            if (fromIndex == ThisIndexerPointsCnt)
            {
                Array.Resize(ref data, 0);
                return true;
            }
            if (fromIndex < 0 || fromIndex > ThisIndexerPointsCnt)
            {
                Array.Resize(ref data, 0);
                return true;
            }
            // The count is clamped to the remaining points. For example, with 100 points, from 95
            // and count 10, 5 rows are read.
            if (fromIndex + count > ThisIndexerPointsCnt)
            {
                count = (int)(ThisIndexerPointsCnt - fromIndex);
            }

            Array.Resize(ref data, count);

            var pi = _storage.GetPointIterator(fromIndex);
            {
                byte[] buffer;
                for (int i = 0; i < count; i++)
                {
                    pi.GetCurPoint(out buffer);
                    var sample = new DataSampleProb(buffer);
                    // Only the value chosen by valueType is kept, turning each probabilistic point
                    // into a plain sample.
                    data[i] = new DataSample(sample.Time, sample.Value(valueType));
                    // If the iterator cannot advance, the loop stops and the remaining entries
                    // keep whatever Array.Resize left there.
                    if (!pi.MoveNext()) break;
                }
            }

            return true;
        }

        internal bool GetTableData(long fromIndex, int count, ref DataSampleProb[] data)
        {
            if (fromIndex == ThisIndexerPointsCnt)
            {
                Array.Resize(ref data, 0);
                return true;
            }
            if (fromIndex < 0 || fromIndex > ThisIndexerPointsCnt)
            {
                Array.Resize(ref data, 0);
                return true;
            }
            if (fromIndex + count > ThisIndexerPointsCnt)
            {
                count = (int)(ThisIndexerPointsCnt - fromIndex);
            }

            Array.Resize(ref data, count);

            var pi = _storage.GetPointIterator(fromIndex);
            {
                byte[] buffer;
                for (int i = 0; i < count; i++)
                {
                    pi.GetCurPoint(out buffer);
                    // Reinit fills the existing array element in place, so no new sample struct is
                    // built for each row.
                    data[i].Reinit(buffer);
                    if (!pi.MoveNext()) break;
                }
            }

            return true;
        }


        public override bool Store(bool setReadonly) 
        {
            if (_storage == null) return false;
            return _storage.StoreFile(setReadonly);
        }

        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            // Export always marks the output as memory and free-time probabilistic, whatever type
            // the caller passes. The mask is rewritten the same way the constructor does it.
            type |= SignalType.Memory | SignalType.FreeTimeProbVal;
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }
    }
}
