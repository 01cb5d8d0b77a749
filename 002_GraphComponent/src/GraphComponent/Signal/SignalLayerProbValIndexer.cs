/*
 * Maintains one upper level of a multi-level time index over probability-valued signal data. Each
 * stored point is a DataRangeProb summarising up to 20 consecutive points of the level below, so
 * point j of level k covers base points j·20^k through (j+1)·20^k−1. AddSamples receives appends
 * from the level below: it first tops up the unfinished last group, then stores new groups and
 * forwards them to the level above, or builds that level from all of its own points once this
 * level reaches 20000 points. Range queries and time lookups work through the Indexers list by
 * level index, taking whole coarse points where they can and refining the interval edges one level
 * lower. The list must hold levels in ThisIndexerIndex order, and LastPointCompress must match the
 * size of the unfinished last group.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace GraphComponent.Signal
{
    public class SignalLayerProbValIndexer : SignalLayerFreeTime
    {
        /// <summary>
        /// Ranges of this level, either memory-based or file-mapped according to the LoadReason
        /// given to the constructor.
        /// </summary>
        private readonly FileMapperStorage_DataRangeProb _storage;
        /// <summary>
        /// Tells whether level 0 holds probability samples or single values; it only selects a
        /// SignalType flag for file storage and is passed on to any level created above.
        /// </summary>
        private readonly Boolean _lowLayerUsesProbSamples;
        /// <summary>
        /// Number of lower-level points already merged into the last stored point while that group
        /// is still short of 20; 0 means the last point is complete. Example: after 45 lower points
        /// it is 5, spread over 3 stored points.
        /// </summary>
        private Int32 LastPointCompress;
        /// <summary>
        /// The level directly below, used for the base point count, the load consistency check and
        /// narrowing index searches.
        /// </summary>
        private readonly SignalLayerFreeTime _prevLevelIndexer;

        protected override FileMapperStorage _Storage
        {
            get
            {
                return _storage;
            }
        }

        /// <summary>
        /// The level index is always one above the previous level, so Indexers[ThisIndexerIndex -
        /// 1] and _prevLevelIndexer refer to the same layer.
        /// </summary>
        internal SignalLayerProbValIndexer(string FileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, Boolean lowLayerUsesProbSamples, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, previousIndexer.ThisIndexerIndex + 1, pointsCntBeforeFirstStore, errReger)
        {
            _lowLayerUsesProbSamples = lowLayerUsesProbSamples;
            _prevLevelIndexer = previousIndexer;
            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage<DataRangeProb, FileMapperStorage_DataRangeProb>.CreateNewMemoryStorage();
            }
            else
            {
                const String SignalAddress = "{0}";
                // The "{0}" placeholder in the mask is kept and prefixed with the level digit, so
                // a mask "sig{0}" becomes "sig2{0}" at level 2 and every level gets its own file.
                String fname = this.FileNameMask.Replace(SignalAddress, ThisIndexerIndex.ToString("0") + SignalAddress);
                // The file header flags mark this as an upper indexer of probability ranges and
                // record what kind of data level 0 holds.
                SignalType signalType = SignalType.FreeTime | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
                if (lowLayerUsesProbSamples)
                    signalType |= SignalType.ProbabilitySamples;
                else
                    signalType |= SignalType.SingleValues;
                if (reason == LoadReason.CreateNew)
                {
                    Exception ex;
                    // A creation failure is reported through the registrator, if there is one,
                    // instead of being thrown.
                    _storage = FileMapperStorage<DataRangeProb, FileMapperStorage_DataRangeProb>.CreateNewFileMappingStorage(fname, signalType, pointsCntBeforeFirstStore, out ex);
                    if ((ex != null) && (errReger != null))
                        errReger.RaiseFileAccessError(this, ex);
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage<DataRangeProb, FileMapperStorage_DataRangeProb>.OpenMappingStorage(fname, true, signalType, pointsCntBeforeFirstStore);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage<DataRangeProb, FileMapperStorage_DataRangeProb>.OpenMappingStorage(fname, false, signalType, 0);
            }

            // An opened level must hold exactly ceil(lower count / 20) points. Example: 45 lower
            // points give 45 % 20 = 5 and 45 / 20 = 2, so 3 points are expected and
            // LastPointCompress resumes at 5.
            if (reason == LoadReason.OpenRead || reason == LoadReason.OpenWrite)
            {
                LastPointCompress = (int)(previousIndexer.ThisIndexerPointsCnt % 20);
                Int64 sharfCnt = previousIndexer.ThisIndexerPointsCnt / 20;

                if (LastPointCompress > 0) // значит сжатие не последней не завершено
                    sharfCnt++;

                if (sharfCnt != ThisIndexerPointsCnt)
                    throw new InvalidOperationException(LocalizableResources.GetString("Sig_Err_IndexerLoadFailed"));
            }

            // The header and error handlers are attached only after the storage has been created
            // or opened.
            _storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            _storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
        }

        /// <summary>
        /// Every level reports the base point count by delegating down the chain to level 0.
        /// </summary>
        public override long FullPointsCnt
        {
            get { return _prevLevelIndexer.FullPointsCnt; }
        }

        /// <summary>
        /// Groups incoming lower points by 20 into ranges. Example: with LastPointCompress 15 and
        /// 30 new points, the first 5 complete the last stored point, the next 20 form a new point
        /// and the final 5 start another, which leaves LastPointCompress at 5.
        /// </summary>
        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> Indexers)
        {
            int i = 0;
            // дополнить прошлую "сжатую" ниже точку (SignalIndexer)
            if (LastPointCompress > 0)
            {
                // The count of points still missing from the unfinished group, capped by the
                // packet size.
                i = 20 - LastPointCompress;
                i = Math.Min(i, samples.PointsCnt);
                DataRangeProb drpTmp = samples.GetRangeProb(0, i);
                ModifyLastSample(drpTmp, Indexers);
                // The packet was fully absorbed into the unfinished last point. ModifyLastSample
                // has already updated the levels above, so nothing new is stored or forwarded.
                if ((i + LastPointCompress) < 20)
                {
                    LastPointCompress += i;
                    return true;
                }
                LastPointCompress = 0;
            }
            // The packet exactly completed the last group.
            if (i == samples.PointsCnt)
                return true;

            List<DataRangeProb> drp = new List<DataRangeProb>(samples.PointsCnt / 20 + 1);
            int newPoints;
            while (i < samples.PointsCnt)
            {
                newPoints = Math.Min(20, samples.PointsCnt - i);
                DataRangeProb drp_add = samples.GetRangeProb(i, newPoints);
                drp.Add(drp_add);
                i += newPoints;
                // After the top-up LastPointCompress is 0 here, so only a final short group leaves
                // it non-zero.
                LastPointCompress = (LastPointCompress + newPoints) % 20;
            }
            bool finalVal = _storage.AddPoints(drp);

            // The level above receives the new ranges as its own input packet.
            if (Indexers.Count > (ThisIndexerIndex + 1))
            {
                finalVal &= Indexers[ThisIndexerIndex + 1].AddSamples(new DataPacket_DataRangeProb(drp), Indexers);
            }
            else
            {// создаём новый индексатор
                // The 20000-point threshold matches the one
                // SignalLayerProbValLow.GetNeededIndexersCnt uses to count levels.
                if (_storage.PointsCnt < 20000)
                    return finalVal;

                // данных теперь не 20к. Их нужно уменьшить, сделать "стартовый" уровень и создать новый индексатор
                List<DataRangeProb> oldDrps = new List<DataRangeProb>((int)_storage.PointsCnt);
                // Points that were stored before this call appended drp.
                int oldSamplesCnt = (int)_storage.PointsCnt - drp.Count; // то что было до первого добавления

                if (oldSamplesCnt > 0)
                {
                    // Page unloading stays blocked while the whole storage is read through the
                    // iterator. The finally block releases it even when a read throws.
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        FileMapperStorage_DataRangeProb.PointerInFile pip = _storage.GetPointIterator(0);
                        DataRangeProb ps = new DataRangeProb();
                        if (!pip.GetCurPoint(ref ps))
                            throw new FileLoadException();
                        oldDrps.Add(ps);
                        for (int j = 1; j < oldSamplesCnt; j++)
                        {
                            if (!pip.GetNextPoint(ref ps))
                                throw new FileLoadException();
                            oldDrps.Add(ps);
                        }
                    }
                    finally
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                    }
                }
                // Old points come first so the new level sees this level's complete sequence in
                // order.
                oldDrps.AddRange(drp);

                SignalLayerProbValIndexer newIndexer;
                // The new level uses the same storage mode. A file-based level reserves one
                // twentieth of this level's initial capacity.
                if (_storage.CurMode == FileMapperStorage.Mode.MemoryBased)
                {
                    newIndexer = new SignalLayerProbValIndexer("", this, LoadReason.CreateMemoryBased, _lowLayerUsesProbSamples, 0, _fileAccessErrRegistrator);
                }
                else
                {
                    newIndexer = new SignalLayerProbValIndexer(FileNameMask, this, LoadReason.CreateNew, _lowLayerUsesProbSamples, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);
                }
                Indexers.Add(newIndexer);
                // A newly created level starts with LastPointCompress 0, so it groups these points
                // from scratch.
                finalVal &= newIndexer.AddSamples(new DataPacket_DataRangeProb(oldDrps), Indexers);
            }
            return finalVal;
        }

        /// <summary>
        /// Merges a fragment into the stored last point and passes the same fragment upward, so
        /// every level's last point keeps covering the newest data.
        /// </summary>
        internal override void ModifyLastSample(DataRangeProb NewLastSample, List<SignalLayerFreeTime> Indexers)
        {
            byte[] data = _storage.GetLastPoint();
            DataRangeProb oldLast = new DataRangeProb(data, 0);
            // MaxTime is taken from the new fragment before the union, so the stored range ends
            // where the appended data ends.
            oldLast.MaxTime = NewLastSample.MaxTime;
            oldLast.Union(ref NewLastSample);
            oldLast.GetAsByte(ref data, 0);
            _storage.ModifyLastPoint(data);

            if (Indexers.Count > ThisIndexerIndex + 1)
            {
                Indexers[ThisIndexerIndex + 1].ModifyLastSample(NewLastSample, Indexers);
            }
        }

        /// <summary>
        /// The read result is not checked; a failed read returns the default-constructed range.
        /// </summary>
        internal DataRangeProb GetRangeX(Int64 index)
        {
            DataRangeProb value = new DataRangeProb();
            _storage.GetPointIterator(index).GetCurPoint(ref value);
            return value;
        }

        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            return new DataRange(CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound));
        }

        /// <summary>
        /// Builds the value range for the time interval [x_left, x_right). Whole coarse points
        /// inside the interval are merged directly, while partly covered points at either edge are
        /// resolved by the level below. LeftSearchIndex and RightSearchIndex are base-level
        /// indices, so a later query can resume where this one stopped.
        /// </summary>
        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;
            // shag is 20^ThisIndexerIndex, the number of base points per point here. Example: at
            // level 2 it is 400, so base index 1000 maps to point 2.
            long shag = 20;
            for (int i = 1; i < ThisIndexerIndex; i++)
                shag *= 20;

            long lsIndex = LeftSearchIndex / shag;
            if (lsIndex >= ThisIndexerPointsCnt)
                return new DataRangeProb();

            FileMapperStorage_DataRangeProb.PointerInFile pip = _storage.GetPointIterator(lsIndex);
            DataRangeProb drpCur = new DataRangeProb();
            if (!pip.GetCurPoint(ref drpCur))
                return new DataRangeProb();
            if (x_right.Value < drpCur.MinTime)
                return new DataRangeProb();
            if (x_left.FuzzyMin > drpCur.MaxTime)
            {
                do  // в такой ситуации пересечения гарантируется Indexes.Last
                {
                    if (!pip.GetNextPoint(ref drpCur))
                    {
                        RightSearchIndex = FullPointsCnt;
                        return new DataRangeProb();
                    }
                } while (x_left.Value > drpCur.MaxTime);
                // The search start moves to the first base index of the point that reaches x_left,
                // so lower-level calls start there.
                LeftSearchIndex = pip.CurIndex * shag;
            }
            // The whole interval lies inside one coarse point, so nothing can be taken whole at
            // this level.
            if (drpCur.MaxTime >= x_right.Value)
            {
                return Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
            }

            DataRangeProb drp = new DataRangeProb();
            bool anyPointFound = false;
            // The current point starts left of x_left's tolerance and only partly overlaps the
            // interval.
            if (drpCur.MinTime < x_left.FuzzyMin)
            {
                if (!pip.GetNextPoint(ref drpCur))
                {
                    // No later point exists, so the left fragment runs to the end of the data.
                    FuzzyPoint fpRight = new FuzzyPoint(double.PositiveInfinity);
                    drp = Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref fpRight, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                    anyPointFound = !NoPointsFound;
                    RightSearchIndex = FullPointsCnt;
                    return drp;
                }
                else if (drpCur.MinTime >= x_right.Value)
                {
                    return Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                }
                else
                {
                    // The left fragment is resolved below up to the start of the next point, which
                    // may then be taken whole.
                    FuzzyPoint tmp = new FuzzyPoint(drpCur.MinTime);
                    drp = Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref tmp, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                    anyPointFound = !NoPointsFound;
                }
            }
            // Points ending before x_right are merged whole; the first merged value replaces the
            // empty drp instead of being unioned with it.
            while (drpCur.MaxTime < x_right.Value)
            {
                if (!anyPointFound)
                {
                    anyPointFound = true;
                    drp = drpCur;
                }
                else
                    drp.Union(ref drpCur);

                if (!pip.GetNextPoint(ref drpCur))
                {
                    RightSearchIndex = FullPointsCnt;
                    NoPointsFound = !anyPointFound;
                    return drp;
                }
            }
            // The next point starts at or after x_right, so the result stops here and
            // RightSearchIndex is that point's first base index.
            if (drpCur.MinTime >= x_right.Value)
            {
                RightSearchIndex = Math.Min(pip.CurIndex * shag, FullPointsCnt);
                NoPointsFound = !anyPointFound;
                return drp;
            }


            // The point is left out when x_right is nearer its start than its end and the whole
            // point lies inside x_right's tolerance band.
            if (((x_right.Value - drpCur.MinTime) < (drpCur.MaxTime - x_right.Value)) &&
                (drpCur.MaxTime < x_right.FuzzyMax) && (drpCur.MinTime > x_right.FuzzyMin))
            {
                RightSearchIndex = Math.Min(pip.CurIndex * shag, FullPointsCnt);
                NoPointsFound = !anyPointFound;
                return drp;
            }

            // A point ending within x_right's tolerance is taken whole, and the search resumes
            // after it.
            if (drpCur.MaxTime <= x_right.FuzzyMax)
            {
                RightSearchIndex = Math.Min((pip.CurIndex + 1) * shag, FullPointsCnt);
                NoPointsFound = false;
                if (!anyPointFound)
                    return drpCur;
                drp.Union(ref drpCur);
                return drp;
            }
            else
            {
                // Otherwise the right fragment is refined below, starting at this point's MinTime
                // and its first base index.
                FuzzyPoint x_left_new = new FuzzyPoint(drpCur.MinTime);
                if (!anyPointFound)
                    return Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left_new, ref x_right, Indexers, pip.CurIndex * shag, out RightSearchIndex, out NoPointsFound);
                DataRangeProb rightpart = Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left_new, ref x_right, Indexers, pip.CurIndex * shag, out RightSearchIndex, out NoPointsFound);
                // An empty right fragment still leaves the left result valid, so the result is
                // reported as found.
                if (NoPointsFound)
                {
                    NoPointsFound = false;
                    return drp;
                }
                drp.Union(ref rightpart);
                return drp;
            }
        }

        /// <summary>
        /// Binary search over this level within [nLeftBorder, nRightBorder) for the point whose
        /// time span holds time, then recursion into that point's 20 children one level down. It
        /// returns a base-level index.
        /// </summary>
        internal override Int64 FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            if (_storage.PointsCnt == 0)
                return 0;

            DataRangeProb ps = new DataRangeProb();
            if (time <= double.MinValue)
                return 0;

            if (time >= double.MaxValue)
                return FullPointsCnt;

            Int64 i;
            while (true)
            {
                // When one candidate remains the loop stops, and nLeftBorder is taken as the
                // containing point.
                if ((nLeftBorder + 1) == nRightBorder)  // ошибка была бы, если бы nRightBorder - пограничный
                    break;
                // A midpoint beyond the stored points means time lies past the data.
                i = (nLeftBorder + nRightBorder) / 2;
                if (i >= _storage.PointsCnt)
                    return FullPointsCnt;

                byte[] data = _storage.GetPoint(i);
                if (data == null)
                    throw new FileLoadException();

                ps.Reinit(data);

                if (ps.MaxTime < time)
                {
                    nLeftBorder = i + 1;
                    if(nLeftBorder == nRightBorder)
                    {
                        // time falls in a gap between points, so the next point's index is scaled
                        // to base units by 20 per level. Example: index 3 at level 2 becomes 1200.
                        for (int j = 0; j < ThisIndexerIndex; j++)
                            nLeftBorder *= 20;
                        return Math.Min(nLeftBorder, FullPointsCnt);
                    }

                }
                else if (ps.MinTime > time)
                    nRightBorder = i;
                else
                {
                    nLeftBorder = i;
                    break;
                }
            }

            // The children of point i are i·20 through i·20+19 one level down, capped at that
            // level's count. Example: i = 7 gives the range 140 to 160.
            nLeftBorder *= 20;
            nRightBorder = Math.Min(nLeftBorder + 20, _prevLevelIndexer.ThisIndexerPointsCnt);
            return _prevLevelIndexer.FindPointIndexByTime(time, nLeftBorder, nRightBorder);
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
            // An export always carries the memory and upper-indexer range flags in addition to the
            // caller's flags.
            type |= (SignalType.Memory | SignalType.FreeTime | SignalType.ProbabilityRanges | SignalType.UpperIndexer);
            fileNameMask = fileNameMask.Replace(SignalAddress, ThisIndexerIndex.ToString("0") + SignalAddress);
            return _storage.ExportToFile(fileNameMask, type);
        }
    }
}
