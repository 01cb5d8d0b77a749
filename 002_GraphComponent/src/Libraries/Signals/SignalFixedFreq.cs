/*
 * Stores a signal sampled at a fixed rate, where point n sits at start time + n × dT, in a stack
 * of layers. Layer 0 holds the raw samples, and each further layer holds min, max and average
 * ranges over blocks of the layer below. Start time and step come either from the stored header
 * through ApplyStoredConfig or from the first AddSamples call that supplies them. Graph, table and
 * bounds reads take the read/write lock and pin FileMapperCache pages before asking a layer for
 * data; graphs use the coarsest layer that still gives at least one entry per pixel. File faults
 * are latched in flags, and their events fire only on the change from no fault to fault, outside
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Libraries.Signals {
    public class SignalFixedFreq : Signal<SignalLayerFixedFreq>, IDataSourceWithProb, IDataSourceGraphWithProb, IDataSourceSimple, IDataSourceTable{
        /// <summary>
        /// Cached reference to layer 0, the raw-sample layer. The factories set it, and
        /// _GetMyLowIndexer fills it if it is still empty.
        /// </summary>
        SignalLayerFixedFreqLow _MyLowIndexer;
        /// <summary>
        /// Both stay NaN until a header or an AddSamples call supplies timing. Check.Valid on both
        /// is the test for "timing known" throughout this class.
        /// </summary>
        double _startTime = double.NaN, _dT = double.NaN;

        protected SignalFixedFreq(string name, string group, string fileNameMask)
            : base(name, group, fileNameMask) {}

        /// <summary>
        /// The first layer, which has no previous layer, is the raw-sample layer. Every later layer
        /// is built over the layer created before it.
        /// </summary>
        protected override SignalLayerFixedFreq CreateLayer(string fileNameMask, SignalLayerFixedFreq previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore, out bool somePointsWasAutoRestored) {
            SignalLayerFixedFreq r;
            if (previousIndexer == null)
                r = new SignalLayerFixedFreqLow(fileNameMask, reason, true, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);
            else
                r = new SignalLayerFixedFreqProbValIndexer(fileNameMask, previousIndexer, reason, false, pointsCntBeforeFirstStore, this, out somePointsWasAutoRestored);

            return r;
        }

        /// <summary>
        /// Restore starts at layer 0 with in-place restore mode switched on, and layer 0 is handed
        /// the whole layer list.
        /// </summary>
        protected override void RestoreIndexersRecursive() {
            _indexers[0].Storage.InplaceRestoreModeActivated = true;
            _indexers[0].RestoreIndexersRecursive(_indexers);
        }

        /// <summary>
        /// Switches in-place restore mode off on every layer that still has it on.
        /// </summary>
        protected override void VerifyThatAutoRestoreModeEnded() {
            foreach (SignalLayerFixedFreq i in _indexers)
                if (i.Storage.InplaceRestoreModeActivated) {
                    i.Storage.InplaceRestoreModeActivated = false;
                }
        }

        /// <summary>
        /// Opening must produce a valid start time and step from the stored header, otherwise it
        /// throws FileLoadException. Any failure disposes the partly opened signal and rethrows the
        /// original exception.
        /// </summary>
        public static SignalFixedFreq OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore, out bool signalAutomaticallyRestored) {
            SignalFixedFreq Res = null;
            try {
                Res = new SignalFixedFreq(name, group, FileNameMask);
                Res.InitOpenSignal(AllowTestResume, pointsCntForFirstStore, out signalAutomaticallyRestored);
                if (!((Check.Valid(Res._startTime)) && (Check.Valid(Res._dT))))
                    throw new FileLoadException(String.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), Res.Name));
                Res._MyLowIndexer = Res._indexers[0] as SignalLayerFixedFreqLow;
            } catch {
                if (Res != null)
                    Res.Dispose();
                throw;
            }
            return Res;
        }

        /// <summary>
        /// Timing stays NaN here, so the first AddSamples call must supply startTime and dT or
        /// nothing is stored.
        /// </summary>
        public static SignalFixedFreq CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore) {
            SignalFixedFreq Res = new SignalFixedFreq(name, group, FileNameMask);
            Res.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
            Res._MyLowIndexer = Res._indexers[0] as SignalLayerFixedFreqLow;
            return Res;
        }

        /// <summary>
        /// Uses an empty file mask and a zero first-store count. Type adds the Memory flag when
        /// IsMemoryBased is set.
        /// </summary>
        public static SignalFixedFreq CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax) {
            SignalFixedFreq Res = new SignalFixedFreq(name, group, "");
            Res.InitNewSignal(sensorMin, sensorMax, 0);
            Res._MyLowIndexer = Res._indexers[0] as SignalLayerFixedFreqLow;
            return Res;
        }

        public static SignalFixedFreq CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore) {
            return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }

        public static SignalFixedFreq CreateNewSignalMemoryBased(string name, string group) {
            return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
        }

        public override SignalType Type {
            get { 
                SignalType R = SignalType.FixedFreqSingleValueWithProbRanges;
                if (IsMemoryBased)
                    R |= SignalType.Memory;
                return R; 
            }
        }

        public double StartTime {
            get { return _startTime; }
        }

        public double dT {
            get { return _dT; }
        }

        //-----------------------------------------------------------------
        protected override void _OnFileStorageStorePage(double lastPointTime) {
            // The incoming value is scaled as a point position before the base receives it as a
            // time; for example, start 10, dT 0.5 and 4 give 12.
            lastPointTime = _startTime + _dT * lastPointTime;
            base._OnFileStorageStorePage(lastPointTime);
        }

        //-----------------------------------------------------------------
        protected override bool UpdateBoundsInfo() {
            bool FireFileReadFault = false, R = true;
            using (SetLockRW L = new SetLockRW(_locker, SetLockRW.Access.Write)) {
                if (PointsCnt == 0) {
                    _dataRect = new RectD(0, 0, 0, 0);
                    return true;
                }
                try {
                    FileMapperCache.Inst.LockPageUnload();
                    float Value1, Value2;
                    _indexers[_indexers.Count - 1].GetDataRange(out Value1, out Value2);
                    _dataRect.Bottom = Value1;
                    _dataRect.Top = Value2;
                    _dataRect.Left = _startTime;
                    _dataRect.Right = _startTime + _dT * (PointsCnt - 1);
                } catch {
                    // Only the first failure fires the fault event; later failures keep the flag
                    // set without firing again.
                    FireFileReadFault = !_fileReadFault;
                    _fileReadFault = true;
                    R = false;
                } finally {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            // Raised after the write lock has been released.
            if (FireFileReadFault)
                _RaiseFileReadFault();
            return R;
        }

        //-----------------------------------------------------------------------
        //Info
        protected override void lowLayer_OnNeedAdditionalInfoForHeader(List<byte> exInfo) {
            // After whatever the base adds, appends a sub-version byte 1 followed by start time
            // and step as two 8-byte doubles, 17 bytes in all. ApplyStoredConfig reads them back
            // in the same order.
            base.lowLayer_OnNeedAdditionalInfoForHeader(exInfo);
            exInfo.Add((byte)1);
            exInfo.AddRange(BitConverter.GetBytes(_startTime));
            exInfo.AddRange(BitConverter.GetBytes(_dT));
        }
        /// <summary>
        /// Returns false when fewer than 17 bytes remain, when the sub-version is not 1, or when a
        /// time fails Check.Valid or the step is not positive. readPtr advances past every byte it
        /// reads, even on these failures.
        /// </summary>
        protected override bool ApplyStoredConfig(byte[] storedExData, ref int readPtr) {
            bool Res = base.ApplyStoredConfig(storedExData, ref readPtr);
            if(storedExData.Length < readPtr + 17)
                return false;
            byte SubVersion = storedExData[readPtr];
            readPtr++;
            if (SubVersion == 0 || SubVersion > 1)
                return false;
            if (SubVersion == 1 && storedExData.Length < readPtr + 16)
                return false;
            _startTime = BitConverter.ToDouble(storedExData, readPtr);
            readPtr += 8;
            _dT = BitConverter.ToDouble(storedExData, readPtr);
            readPtr += 8;
            if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
                return false;
            // Each layer gets the base step multiplied by the compressions of all layers below it;
            // for example, dT 0.01 with compression 100 at layer 0 gives layer 1 a step of 1.
            double _dtCoeff = _dT;
            foreach (SignalLayerFixedFreq i in _indexers) {
                i.StartTime = _startTime;
                i.dT = _dtCoeff;
                _dtCoeff *= i.GetIndexCompression();
            }

            return Res;
        }

        //-----------------------------------------------------------------
        public override bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort) {
            GraphSampleProb[] Points = new GraphSampleProb[0];
            if (!GetGraphData(xAxis, ref Points, asyncAbort)) {
                System.Array.Resize(ref data, 0);
                return false;
            }

            if (data == null || data.Length != Points.Length)
                System.Array.Resize(ref data, Points.Length);

            for (int i = 0; i < Points.Length; i++)
                data[i] = new GraphSample(Points[i].ScreenPosX, Points[i].MinPoint, Points[i].MaxPoint);

            return true;
        }
        /// <summary>
        /// Returns true with an empty array when there is nothing to draw: a disposed signal or
        /// axis, a zero-width or zero-length axis, no layers, or a non-uniform axis. Returns false
        /// with an empty array on a read fault or an abort. The finally block empties data whenever
        /// Ok is false, which covers every early return.
        /// </summary>
        public bool GetGraphData(IAxis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort) {
            bool FireFileReadFault = false, Ok = false;
            try {
                using (SetLockRW L = new SetLockRW(_locker, SetLockRW.Access.Read)) {
                    if (_disposed)
                        return true;
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue)
                        return true;
                    int Len = xAxis.Length;
                    if (Len == 0)
                        return true;

                    if (_indexers.Count <= 0)
                        return true;

                    //выбираем необходимый индексер
                    List<GraphSampleProb> Res = new List<GraphSampleProb>(Len);
                    FileMapperCache.Inst.LockPageUnload();
                    try {
                        double XAxis2PointsCoeffRes = xAxis.GetPixelWeight(0);
                        // Layer choice assumes the same pixel weight along the whole axis, so if
                        // the first and last pixels differ nothing is drawn. The page-unload lock
                        // is released here because this return skips the unlock further down.
                        if (xAxis.GetPixelWeight(xAxis.Length - 1) != XAxis2PointsCoeffRes) {
                            Ok = false;
                            FileMapperCache.Inst.UnlockPageUnload();
                            return true;
                        }

                        // Points per pixel, then divided by each layer's compression until an
                        // entry would span more than a pixel. For example, pixel weight 0.5 and dT
                        // 0.01 give 50; compression 10 gives 5; a second compression of 10 gives
                        // 0.5, which stops the search at layer 1. If the search never stops, the
                        // last layer is used.
                        double XAxis2PointsCoeff = XAxis2PointsCoeffRes / _dT;

                        int IndexerIndex = 0;
                        for (; IndexerIndex < _indexers.Count - 1; IndexerIndex++) {
                            XAxis2PointsCoeff /= _indexers[IndexerIndex].GetIndexCompression();
                            if (XAxis2PointsCoeff < 1)
                                break;
                        }

                        _indexers[IndexerIndex].GetGraphData(xAxis, XAxisAdditionalOffset, asyncAbort, ref Res);
                        Ok = true;
                    } catch {
                        FireFileReadFault = !_fileReadFault;
                        _fileReadFault = true;
                        Ok = false;
                    }
                    FileMapperCache.Inst.UnlockPageUnload();

                    // An abort discards the result even when reading succeeded.
                    Ok &= !asyncAbort.Aborted;
                    if (Ok) {
                        System.Array.Resize(ref data, Res.Count);
                        Res.CopyTo(data, 0);
                        // The transform runs on the copied array, not on the layer's list.
                        Transform.ListTransform(data);
                    }
                }
            } finally {
                if (!Ok) {
                    System.Array.Resize(ref data, 0);
                }
                if (FireFileReadFault)
                    _RaiseFileReadFault();
            }
            return Ok;
        }

        //-----------------------------------------------------------------
        public override bool GetTableData(long index, int count, ref DataSample[] data) {
            bool Res = true, FireFileReadFault = false;
            using (SetLockRW L = new SetLockRW(_locker, SetLockRW.Access.Read)) {
                data = null;
                if (index < 0 || index > PointsCnt) {
                    if (data == null)
                        data = new DataSample[0];
                    else if (data.Length != 0)
                        System.Array.Resize(ref data, 0);
                    return true;
                }
                // count is trimmed to the end of the signal; for example, 100 points, index 95 and
                // count 10 read 5 points.
                if (index + count > PointsCnt)
                    count = (int)(PointsCnt - index);

                FileMapperCache.Inst.LockPageUnload();
                try {
                    Res &= _GetMyLowIndexer().GetTableData(index, count, XAxisAdditionalOffset, ref data);
                } catch {
                    FireFileReadFault = !_fileReadFault;
                    _fileReadFault = true;
                    Res = false;
                }
                FileMapperCache.Inst.UnlockPageUnload();

                if (Res && (!Transform.IsEmpty()))
                    Transform.ListTransform(data);
            }
            if (FireFileReadFault)
                _RaiseFileReadFault();
            return Res;
        }

        /// <summary>
        /// Indices past the end map to the last point's time; negative indices are not clamped.
        /// XAxisAdditionalOffset shifts every returned time.
        /// </summary>
        public override double GetPointTime(long nIndex, bool assumeOptimizedLockCall) {
            if (nIndex >= PointsCnt)
                nIndex = PointsCnt - 1;
            return _startTime + XAxisAdditionalOffset + nIndex * _dT;
        }

        /// <summary>
        /// Finds the first index whose time is not below x, clamped between 0 and PointsCnt.
        /// Ceiling gives a candidate, and the two checks below correct rounding by one step. For
        /// example, with start 0 and dT 1, x 2.5 gives 3, and x 3 also gives 3 because point 2 lies
        /// below 3.
        /// </summary>
        public override long FindPointByX(double x) {
            long R = (long)Math.Min(Math.Ceiling((x - (XAxisAdditionalOffset + _startTime)) / _dT), PointsCnt);
            if (R <= 0)
                return 0;
            if (R >= PointsCnt)
                return PointsCnt;
            if (_startTime + XAxisAdditionalOffset + R * _dT < x)
                return R + 1;
            if (_startTime + XAxisAdditionalOffset + (R - 1) * _dT >= x)
                return R - 1;
            return R;
        }

        /// <summary>
        /// Looks up layer 0 under lock(this) the first time it is needed if no factory has set it.
        /// </summary>
        SignalLayerFixedFreqLow _GetMyLowIndexer() {
            lock (this) {
                if (_MyLowIndexer == null)
                    _MyLowIndexer = _indexers[0] as SignalLayerFixedFreqLow;
            }
            return _MyLowIndexer;
        }

        /// <summary>
        /// These overloads wrap a single sample in a list or pass NaN timing, and NaN timing keeps
        /// the current start time and step.
        /// </summary>
        public uint AddSamples(double startTime, double dT, DataSampleFix sample) {
            List<DataSampleFix> samples = new List<DataSampleFix>(1);
            samples.Add(sample);
            return AddSamples(startTime, dT, samples);
        }
        public uint AddSamples(DataSampleFix sample) {
            List<DataSampleFix> samples = new List<DataSampleFix>(1);
            samples.Add(sample);
            return AddSamples(double.NaN, double.NaN, samples);
        }
        public uint AddSamples(List<DataSampleFix> samples) {
            return AddSamples(double.NaN, double.NaN, samples);
        }

        /// <summary>
        /// Timing given here is adopted only when none is known yet or the signal is still empty;
        /// otherwise it is ignored. With no timing known and none given, or with an empty list,
        /// nothing is stored and 0 is returned without raising any event. Events fire after the
        /// write lock is released. The result is the number of samples passed, or 0 if layer 0
        /// threw.
        /// </summary>
        public uint AddSamples(double startTime, double dT, List<DataSampleFix> samples) {
            uint Res = 0;

            bool FireFileWriteFault = false;
            bool FireFileWriteRestored = false;
            bool FireFileReadFault = false;

            using (SetLockRW _L = new SetLockRW(_locker, SetLockRW.Access.Write)) {
                if (_disposed)
                    return 0;

                // This is the signal-wide index the new packet's first sample will receive.
                long CurPointsCnt = _indexers[0].FullPointsCnt;

                bool StartTimeAndDTAlreadyInitialized = Check.Valid(_startTime) && Check.Valid(_dT);

                if (Check.Valid(startTime) && Check.Valid(dT)) {
                    if (!StartTimeAndDTAlreadyInitialized || CurPointsCnt == 0) {
                        _startTime = startTime;
                        _dT = dT;
                    }
                } else
                    if (!StartTimeAndDTAlreadyInitialized) {
                        return 0;
                    }

                if (samples.Count == 0)
                    return 0;

                // For the first points, Top and Bottom start as NaN so the loop below takes the
                // first valid value.
                if (CurPointsCnt == 0) {
                    _dataRect.Top = _dataRect.Bottom = double.NaN;
                    _dataRect.Left = _startTime;
                }

                // Data bounds are widened by each valid sample before the packet goes to layer 0,
                // which receives it together with the full layer list.
                for (int i = 0; i < samples.Count; i++) {
                    if (!samples[i].IsDiscontinuity) {
                        if (double.IsNaN(_dataRect.Top) || samples[i].Value > _dataRect.Top)
                            _dataRect.Top = samples[i].Value;
                        if (double.IsNaN(_dataRect.Bottom) || samples[i].Value < _dataRect.Bottom)
                            _dataRect.Bottom = samples[i].Value;
                    }
                }
                try {
                    // A false result latches a write fault. A success after a fault clears the
                    // flag and later raises the restored event.
                    if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSampleFix(_startTime, _dT, CurPointsCnt, samples), _indexers)) {
                        if (!_fileWriteFault) {
                            _fileWriteFault = true;
                            FireFileWriteFault = true;
                        }
                    } else
                        if (_fileWriteFault) {
                            _fileWriteFault = false;
                            FireFileWriteRestored = true;
                        }
                    // Right becomes the time of the last stored point; for example, start 0, dT
                    // 0.1 and 11 points give 1.0.
                    _dataRect.Right = _startTime + _dT * (_indexers[0].FullPointsCnt - 1);
                    Res += (uint)samples.Count;
                } catch {
                    FireFileReadFault = !_fileReadFault;
                    _fileReadFault = true;
                }
            }

            // DataChanged fires even when layer 0 threw, but not on the early returns above.
            _RaiseDataChanged();

            if (FireFileReadFault)
                _RaiseFileReadFault();

            if (FireFileWriteFault)
                _RaiseFileWriteFault();
            else
                if (FireFileWriteRestored)
                    _RaiseFileWriteRestored();
            return Res;
        }

        /// <summary>
        /// The callback receives the number of points checked so far. Returning false stops
        /// verification.
        /// </summary>
        public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);
        /// <summary>
        /// Recomputes every range layer from the raw samples and compares it with the stored
        /// ranges, throwing with the point index at the first mismatch. _Res[k] accumulates the
        /// range expected for the current entry of layer k+1. Once that entry is complete it is
        /// compared, merged into _Res[k+1] and reset. The page-unload lock is released and retaken
        /// every 1,000,000 points, which is also when progress is reported.
        /// </summary>
        public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc) {
            SignalLayerFixedFreqLow LowIndexer = _GetMyLowIndexer();
            // Slot 0 stays null so that slot i matches _indexers[i].
            SignalLayerFixedFreqProbValIndexer[] _ProbRangeIndexers = new SignalLayerFixedFreqProbValIndexer[_indexers.Count];
            for (int i = 1; i < _indexers.Count; i++)
                _ProbRangeIndexers[i] = _indexers[i] as SignalLayerFixedFreqProbValIndexer;
            DataRangeFixProb[] _Res = new DataRangeFixProb[_indexers.Count];
            for (int i = 0; i < _indexers.Count; i++)
                _Res[i] = DataRangeFixProb.CreateNaN();

            long SinglePointIndex = 0;

            _Res[0] = DataRangeFixProb.CreateNaN();

            bool FireFileReadFault = false;

            try {
                long nInBackgrowndProcessed = Math.Min(1000000, LowIndexer.FullPointsCnt);

                FileMapperCache.Inst.LockPageUnload();
                while (SinglePointIndex < LowIndexer.FullPointsCnt) {
                    if (SinglePointIndex >= nInBackgrowndProcessed) {
                        FileMapperCache.Inst.UnlockPageUnload();
                        FileMapperCache.Inst.LockPageUnload();
                        nInBackgrowndProcessed = Math.Min(nInBackgrowndProcessed + 1000000, LowIndexer.FullPointsCnt);
                        if (progressFunc != null && (!progressFunc(SinglePointIndex)))
                            return;
                    }

                    // Unions one block of raw samples, as many as layer 0's compression, or fewer
                    // at the end of the data.
                    for (int i = 0; i < LowIndexer.GetIndexCompression(); i++) {
                        DataSampleFix S = LowIndexer.GetSample(SinglePointIndex, true);
                        _Res[0].Union(_startTime + _dT * SinglePointIndex, ref S);
                        SinglePointIndex++;
                        if (SinglePointIndex >= LowIndexer.FullPointsCnt)
                            break;
                    }

                    // This is the layer-1 entry that holds the last point read; for example,
                    // compression 4 with 16 points read gives entry 3.
                    long IndexInArray = (SinglePointIndex - 1) / LowIndexer.GetIndexCompression();
                    int ArrayIndex = 0;
                    for (; ArrayIndex + 1 < _ProbRangeIndexers.Length; ArrayIndex++) {
                        DataRangeFixProb R = _ProbRangeIndexers[ArrayIndex + 1].GetRangeX(IndexInArray);

                        if (R.MaxSample.Time != _Res[ArrayIndex].MaxSample.Time || R.MaxSample.Value != _Res[ArrayIndex].MaxSample.Value ||
                            R.MinSample.Time != _Res[ArrayIndex].MinSample.Time || R.MinSample.Value != _Res[ArrayIndex].MinSample.Value ||
                            R.Average != _Res[ArrayIndex].Average) {
                            throw new Exception(String.Format(SignalLocalization.localiz_RstrWrn_PartlyDamagedIndexer.GetTranslation(), SinglePointIndex));
                        }

                        _Res[ArrayIndex + 1].Union(ref R);
                        // Moves up a level only when this entry closes a block of the next layer
                        // or the data has ended. For example, entry 3 with compression 4 closes a
                        // block and becomes entry 0 one layer higher, while entry 2 stops here.
                        if ((SinglePointIndex >= LowIndexer.FullPointsCnt) ||
                            ((IndexInArray + 1) % _ProbRangeIndexers[ArrayIndex + 1].GetIndexCompression()) == 0) {
                            IndexInArray /= _ProbRangeIndexers[ArrayIndex + 1].GetIndexCompression();
                        } else
                            break;
                    }

                    // The levels just compared are reset to start their next entry; the levels
                    // above keep accumulating.
                    _Res[ArrayIndex] = DataRangeFixProb.CreateNaN();
                    ArrayIndex--;
                    while (ArrayIndex >= 0) {
                        _Res[ArrayIndex] = DataRangeFixProb.CreateNaN();
                        ArrayIndex--;
                    }
                }
                return;
            } catch {
                FireFileReadFault = !_fileReadFault;
                _fileReadFault = true;
                throw;
            } finally {
                FileMapperCache.Inst.UnlockPageUnload();
                if (FireFileReadFault)
                    _RaiseFileReadFault();
            }
        }

        /// <summary>
        /// Only an empty signal can import. On failure, every layer is disposed and the list
        /// cleared, then each file in UsedFiles is deleted, ignoring delete errors, before the
        /// exception is rethrown. UsedFiles is read before the layers are disposed. If no samples
        /// were added and allowEmptyFile is false, it throws.
        /// </summary>
        public override AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine) {
            if (PointsCnt > 0)
                throw new Exception(logLine = SignalLocalization.localiz_RstrErr_InvalidDestSignal.GetTranslation());
            AddSamplesResult Res;
            try {
                Res = AppendFromFile(sourcePathAndFileMask, restoreProgressUpdate, out logLine);
            } catch {
                List<string> UsedFiles = this.UsedFiles;
                using (SetLockRW L = new SetLockRW(_locker, SetLockRW.Access.Write)) {
                    foreach (SignalLayerFixedFreq i in _indexers)
                        i.Dispose();
                    _indexers.Clear();
                }
                foreach (string FileName in UsedFiles) {
                    try {
                        File.Delete(FileName);
                    } catch {
                    }
                }
                throw;
            }
            if (Res.SamplesAdded == 0 && (!allowEmptyFile))
                throw new Exception(SignalLocalization.localiz_RstrErr_EmptySignalFile.GetTranslation());
            return Res;
        }

        /// <summary>
        /// Opens the source storage, applies its header timing, then copies its points through
        /// AddSamples in chunks of up to 100,000. A damaged header only sets logLine, unless the
        /// timing is unusable, in which case it throws. Reading stops early when the iterator
        /// cannot read or advance. A read exception is held until the chunk read so far has been
        /// stored, then rethrown.
        /// </summary>
        public override AddSamplesResult AppendFromFile(string sourcePathAndFileMask, OnRestoreProgressUpdate restoreProgressUpdate, out string logLine) {
            logLine = "";
            bool DataLost_LogLineLooked = false;

            FileMapperStorage_DataSampleFix FileStorage = null;
            bool _locked = false;
            AddSamplesResult Res = new AddSamplesResult();
            try {
                sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");
                long pointsInitiallyInFile;
                byte[] fileExInfo;
                FileStorage = FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.OpenStorageForRestore(sourcePathAndFileMask, out pointsInitiallyInFile, out fileExInfo);
                int Ptr = 0;
                // The header must be consumed exactly; leftover bytes count as damage.
                if ((!ApplyStoredConfig(fileExInfo, ref Ptr)) || Ptr != fileExInfo.Length) {
                    logLine = string.Format(SignalLocalization.localiz_RstrErr_HeaderDamaged.GetTranslation(), this.Name);
                    if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
                        throw new Exception(logLine);
                }
                // A nonzero initial point count from OpenStorageForRestore marks the restore
                // notice as needed.
                if (pointsInitiallyInFile != 0)
                    DataLost_LogLineLooked = true;

                long pointsToRead = FileStorage.PointsCnt;
                if (pointsToRead > 0) {
                    long BackgrowndProcessed = 0;
                    long CurPointsRead = 0;

                    List<DataSampleFix> samples = new List<DataSampleFix>(100000);

                    FileMapperCache.Inst.LockPageUnload();
                    _locked = true;

                    FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.PointerInFile pnt = FileStorage.GetPointIterator(0);
                    while (CurPointsRead < pointsToRead) {
                        // The lock is released before each AddSamples call, so the iterator is
                        // refreshed whenever the lock is taken again.
                        if (!_locked) {
                            FileMapperCache.Inst.LockPageUnload();
                            _locked = true;
                            pnt.UpdatePointerAfterCacheOptimize();
                        }

                        long nPointsToRead0 = Math.Min(100000, pointsToRead - CurPointsRead);

                        samples.Clear();
                        DataSampleFix S = new DataSampleFix();
                        Exception E = null;
                        try {
                            for (long i = 0; i < nPointsToRead0; i++) {
                                if (!pnt.GetCurPoint(ref S)) {
                                    pointsToRead = CurPointsRead;
                                    break;
                                }
                                samples.Add(S);
                                CurPointsRead++;
                                if (!pnt.MoveNext()) {
                                    pointsToRead = CurPointsRead;
                                    break;
                                }
                            }
                        } catch (Exception ex) {
                            E = ex;
                        }
                        FileMapperCache.Inst.UnlockPageUnload();
                        _locked = false;
                        //try to store as possible
                        long SamplesPutted = AddSamples(samples);

                        // A short chunk, whether from an early stop or from rejected samples,
                        // flags possible data loss for the log.
                        if (SamplesPutted != nPointsToRead0)
                            DataLost_LogLineLooked = true;
                        Res.SamplesAdded += SamplesPutted;

                        //Обновление прогресса
                        long BackgrowndProcessed1 = CurPointsRead * DataSampleProb.SizeOfStatic();
                        // Progress is reported in bytes, estimated as points read times a sample
                        // record size, at most once per 2,000,000 bytes.
                        if (BackgrowndProcessed1 - BackgrowndProcessed > 2000000) {
                            BackgrowndProcessed = BackgrowndProcessed1;
                            if (restoreProgressUpdate != null)
                                restoreProgressUpdate(BackgrowndProcessed1);
                        }
                        if (E != null)
                            throw E;
                    }
                }
                // Counts the points present beyond the initial count. A difference from the
                // samples added is reported as not restorable or additionally restored; for
                // example, 1000 against 990 reports 10 not restorable.
                long RestoredCnt1 = FileStorage.PointsCnt - pointsInitiallyInFile;

                if (DataLost_LogLineLooked || (RestoredCnt1 != Res.SamplesAdded)) {
                    if (logLine.Length > 0)
                        logLine += "\r\n";
                    logLine += string.Format(SignalLocalization.localiz_RstrInf_SignalRestored.GetTranslation(), Name);
                    if (RestoredCnt1 != Res.SamplesAdded)
                        if (RestoredCnt1 > Res.SamplesAdded) {
                            logLine += "(" + string.Format(SignalLocalization.localiz_RstrInf_NotRestorablePointsInfo.GetTranslation(), RestoredCnt1 - Res.SamplesAdded) + ")";
                        } else {
                            logLine += "(" + string.Format(SignalLocalization.localiz_RstrInf_AdditionalRestoredPointsInfo.GetTranslation(), Res.SamplesAdded - RestoredCnt1) + ")";
                        }

                }
            } finally {
                // Unlocks only if the lock is still held after a failure, and always disposes the
                // source storage.
                if (_locked)
                    FileMapperCache.Inst.UnlockPageUnload();
                _locked = false;

                if (FileStorage != null)
                    FileStorage.Dispose();
            }

            return Res;
        }
    }
}
