/*
 * Stores and reads a signal whose samples are evenly spaced in time, so sample n sits at
 * _startTime + n * _dT. The data lives in a stack of layers: layer 0 holds the raw samples, and
 * each higher layer is built on the one below it and summarises blocks of it as ranges. The
 * factory methods construct the object, run the base initialisation, and then cache the low layer
 * for fast access. The start time and step are written into the file header by
 * lowLayer_OnNeedAdditionalInfoForHeader and read back by ApplyStoredConfig, so those two must
 * keep the same byte layout. Reads and writes take _locker, pin cache pages with LockPageUnload
 * while touching layers, and raise the read-fault or write-fault events only after the lock is
 * released, and only when the fault flag changes state.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

using GraphComponent;
using GraphComponent.Helpers;
using GraphComponent.FileMapper;
using GraphComponent.Controls.ControlSeries;

namespace GraphComponent.Signal
{
    /// <summary>
    /// Joins the layered base signal with range-and-probability queries; every time value it
    /// reports is derived from _startTime, _dT and the sample index.
    /// </summary>
    public class SignalFixedFreq : Signal<SignalLayerFixedFreq>, IDataSourceWithProb
    {
        #region construction/destruction

        #region construction/destruction helper functions

        /// <summary>
        /// Only forwards to the base; the object is unusable until InitOpenSignal or InitNewSignal
        /// has built the layers.
        /// </summary>
        protected SignalFixedFreq(string name, string group, string fileNameMask) : base(name, group, fileNameMask)
        {
            return;
        }

        /// <summary>
        /// create next layer of indexer
        /// </summary>
        /// <param name="fileNameMask">file to store indexer in</param>
        /// <param name="previousIndexer">lower layer indexer. May be null, if create the first indexer</param>
        /// <param name="totalPointsCnt">number of points to be stored in indexer</param>
        /// <returns>initialized indexer file</returns>
        protected override SignalLayerFixedFreq CreateLayer(string fileNameMask, SignalLayerFixedFreq previousIndexer, LoadReason reason, int pointsCntBeforeFirstStore)
        {
            // Called once per layer, from the bottom up: a null previousIndexer yields the
            // raw-sample layer, and every later call wraps the layer below it in a range indexer.
            SignalLayerFixedFreq newLayer = null;
            if (previousIndexer == null)
            {
                // 좋은 이유 없이 단순 관례적으로 최하단 인덱서에만 shared 허용. 방어적 접근.
                newLayer = new SignalLayerFixedFreqLow(fileNameMask, reason, true, pointsCntBeforeFirstStore, this);
            }
            else
            {
                // Upper layers read from previousIndexer, so they must be created after it and in
                // order.
                newLayer = new SignalLayerFixedFreqProbValIndexer(fileNameMask, previousIndexer, reason, false, pointsCntBeforeFirstStore, this);
            }
            return newLayer;
        }
        #endregion construction/destruction helper functions

        /// <summary>
        /// Opens an existing signal from disk; if any step throws, the half-built object is
        /// disposed before the exception is rethrown, so the caller gets either a complete signal
        /// or nothing.
        /// </summary>
        public static SignalFixedFreq OpenSignal(string name, string group, string FileNameMask, bool AllowTestResume, int pointsCntForFirstStore)
        {
            SignalFixedFreq newObject = null;
            try
            {
                newObject = new SignalFixedFreq(name, group, FileNameMask);
                newObject.InitOpenSignal(AllowTestResume, pointsCntForFirstStore);

                // _startTime and _dT must have been filled in while opening, or no sample can be
                // placed on the time axis.
                if (!Check.Valid(newObject._startTime) || !Check.Valid(newObject._dT))
                {
                    throw new FileLoadException(string.Format(Graph.LocalizableResources.GetString("Sig_Err_LoadSignalFail"), newObject.Name));
                }

                // update xAxisTimeOffset & timestep of indexers
                double timeStep = newObject._dT;
                // Each layer's step is the base step times the compressions of all layers below
                // it; with _dT 0.001 and compressions of 100, layer 1 gets 0.1 and layer 2 gets
                // 10.
                foreach (SignalLayerFixedFreq indexer in newObject._indexers)
                {
                    indexer.StartTime = newObject._startTime;
                    indexer.dT = timeStep;
                    timeStep *= indexer.GetIndexCompression();
                }

                // Caches the typed raw layer; this stays null if layer 0 is not a
                // SignalLayerFixedFreqLow.
                newObject._MyLowIndexer = newObject._indexers[0] as SignalLayerFixedFreqLow;
                return newObject;
            }
            catch
            {
                if (newObject != null)
                    newObject.Dispose();
                throw;
            }
        }
        /// <summary>
        /// A new signal keeps _startTime and _dT at NaN until the first AddSamples call that passes
        /// valid times.
        /// </summary>
        public static SignalFixedFreq CreateNewSignal(string name, string group, string FileNameMask, double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            SignalFixedFreq newObject = new SignalFixedFreq(name, group, FileNameMask);
            newObject.InitNewSignal(sensorMin, sensorMax, pointsCntForFirstStore);
            newObject._MyLowIndexer = newObject._indexers[0] as SignalLayerFixedFreqLow;
            return newObject;
        }
        /// <summary>
        /// The empty file mask and zero points before the first store make a signal with no file
        /// mask; Type then carries the Memory flag.
        /// </summary>
        public static SignalFixedFreq CreateNewSignalMemoryBased(string name, string group, double sensorMin, double sensorMax)
        {
            SignalFixedFreq newObject = new SignalFixedFreq(name, group, "");
            newObject.InitNewSignal(sensorMin, sensorMax, 0);
            newObject._MyLowIndexer = newObject._indexers[0] as SignalLayerFixedFreqLow;
            return newObject;
        }
        /// <summary>
        /// NaN sensor limits mean that no limits are given.
        /// </summary>
        public static SignalFixedFreq CreateNewSignal(string name, string group, string FileNameMask, int pointsCntForFirstStore)
        {
            return CreateNewSignal(name, group, FileNameMask, double.NaN, double.NaN, pointsCntForFirstStore);
        }
        public static SignalFixedFreq CreateNewSignalMemoryBased(string name, string group)
        {
            return CreateNewSignalMemoryBased(name, group, double.NaN, double.NaN);
        }

        #endregion construction/destruction

        /// <summary>
        /// Always reports the single-value-with-ranges kind, with the Memory flag added when
        /// IsMemoryBased is true.
        /// </summary>
        public override SignalType Type { get { SignalType type = SignalType.FixedFreqSingleValueWithProbRanges; if (this.IsMemoryBased) type |= SignalType.Memory; return type; } }

        #region time

        // meaningfull after signal created
        private double _startTime = double.NaN;
        /// <summary>
        /// NaN until set by the stored header or by the first valid AddSamples call.
        /// </summary>
        public double StartTime { get { return _startTime; } }

        /// <summary>
        /// Gets the number of raw points checked so far; returning false stops the check early.
        /// </summary>
        public delegate bool VerifyIndexerProgressDelegate(long nVerifiedPointsCnt);
        ///<summary>Checks if upper indexers are consisted with low level indexer and signal.</summary>
        ///<param name="progressFunc">
        /// Has to be called during the check to give an information of current progress.
        /// Can be null.
        ///</param>
        ///<remarks>
        /// After return of this function it surely can't be sure, that alright!
        /// All functions of this signal has undefined behaviour.
        /// Re-Open and hope the best...
        ///</remarks>
        public void VerifyIndexers(VerifyIndexerProgressDelegate progressFunc)
        {
            // Slot 0 stays null because layer 0 is the raw layer; slot i holds the range indexer
            // for layer i.
            SignalLayerFixedFreqProbValIndexer[] restIndexers = new SignalLayerFixedFreqProbValIndexer[_indexers.Count];
            SignalLayerFixedFreqLow lowIndexer = _GetMyLowIndexer();

            DataRangeFixProb[] layerRange;

            long checkIndex = 0;

            // A cast yields null if an upper layer is of some other type.
            for (int i = 1; i < _indexers.Count; i++)
            {
                restIndexers[i] = _indexers[i] as SignalLayerFixedFreqProbValIndexer;
            }

            // per layer buffer for more compared indexer value
            layerRange = new DataRangeFixProb[_indexers.Count];
            // layerRange[i] builds, from layer i, the value that the entry in layer i + 1 must
            // equal.
            for (int i = 0; i < _indexers.Count; i++)
            {
                // start with invalid values
                layerRange[i] = DataRangeFixProb.CreateNaN();
            }

            checkIndex = 0;
            layerRange[0] = DataRangeFixProb.CreateNaN();

            bool GraphComponentCrashed = false;
            try
            {
                // The page lock is renewed every 1,000,000 raw points, so the cache can unload
                // pages between chunks instead of holding the whole file.
                long nNextAutoCache = Math.Min(1000000, lowIndexer.FullPointsCnt);
                FileMapperCache.Inst.LockPageUnload();
                while (checkIndex < lowIndexer.FullPointsCnt)
                {
                    if (checkIndex >= nNextAutoCache)
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                        FileMapperCache.Inst.LockPageUnload();
                        nNextAutoCache = Math.Min(nNextAutoCache + 1000000, lowIndexer.FullPointsCnt);

                        if (progressFunc != null)
                        {
                            // An early return still passes through finally, which releases the
                            // page lock.
                            if (!progressFunc(checkIndex))
                                return;
                        }
                    }
                    // get current low indexer sample and union it to more... microscope
                    for (int i = 0; i < (lowIndexer.GetIndexCompression()); i++)
                    {
                        // Merges one block of raw samples, as many as the low layer's compression,
                        // stamping each with its computed time; the last block may be shorter.
                        DataSampleFix curLowIndexer = lowIndexer.GetSample(checkIndex);
                        layerRange[0].Union(this._startTime + _dT * checkIndex, ref curLowIndexer);
                        checkIndex++;
                        if (checkIndex >= lowIndexer.FullPointsCnt)
                            break;
                    }

                    // check among microscope and all macros

                    // get current indexer value
                    long checkAtOtherIndex = (checkIndex - 1) / lowIndexer.GetIndexCompression();

                    int indexerLayer = 0;
                    while (indexerLayer + 1 < restIndexers.Length)
                    {
                        // Each stored range must match the freshly merged one exactly in min, max,
                        // their times and the average, or the whole check fails.
                        var nextLayer = restIndexers[indexerLayer + 1].GetRangeX(checkAtOtherIndex);

                        if (nextLayer.MaxSample.Time != layerRange[indexerLayer].MaxSample.Time 
                            || nextLayer.MaxSample.Value != layerRange[indexerLayer].MaxSample.Value
                            || nextLayer.MinSample.Time != layerRange[indexerLayer].MinSample.Time
                            || nextLayer.MinSample.Value != layerRange[indexerLayer].MinSample.Value
                            || nextLayer.Average != layerRange[indexerLayer].Average)
                        {
                            // The message carries checkIndex, the raw position at which the
                            // mismatch was found.
                            throw new Exception(string.Format(Graph.LocalizableResources.GetString("Sig_RstrWrn_PartlyDamagedIndexer"), checkIndex));
                        }

                        layerRange[indexerLayer + 1].Union(ref nextLayer);
                        // The check only moves up a layer once this entry closes a full block of
                        // the layer above; otherwise the upper block is still incomplete and waits
                        // for more data. At the end of the data every layer is checked.
                        if (checkIndex < lowIndexer.FullPointsCnt && (checkAtOtherIndex + 1) % restIndexers[indexerLayer + 1].GetIndexCompression() != 0)
                            break;

                        indexerLayer++;
                        if (indexerLayer + 1 < restIndexers.Length)
                            checkAtOtherIndex /= restIndexers[indexerLayer + 1].GetIndexCompression();
                    }

                    // Layers that were just compared start over with empty ranges; the layer above
                    // keeps adding to its range.
                    while (indexerLayer >= 0)
                    {
                        layerRange[indexerLayer] = DataRangeFixProb.CreateNaN();
                        indexerLayer--;
                    }
                }
            }
            catch
            {
                // The event is raised only on the change into the faulted state, and not again
                // while the fault flag stays set.
                GraphComponentCrashed = !_fileReadFault;
                _fileReadFault = true;
                throw;
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();
                if (GraphComponentCrashed)
                    _RaiseFileReadFault();
            }
        }

        // meaningfull after signal created
        private double _dT = double.NaN;
        public double dT { get { return _dT; } }
        
        private SignalLayerFixedFreqLow _MyLowIndexer = null; // trim casting
        /// <summary>
        /// Casts lazily under lock(this), so the first caller fills the cache and later callers
        /// skip the cast.
        /// </summary>
        private SignalLayerFixedFreqLow _GetMyLowIndexer()
        {
            lock (this)
            {
                if (_MyLowIndexer == null)
                    _MyLowIndexer = _indexers[0] as SignalLayerFixedFreqLow;
            }
            return _MyLowIndexer;
        }

        #endregion time

        #region bounds

        /// <summary>
        /// Recomputes _dataRect under the write lock; returns false, and leaves the rectangle
        /// partly updated, if reading from the layers fails.
        /// </summary>
        protected override bool UpdateBoundsInfo()
        {
            bool Crashed = false;
            bool ret = true;
            using (SetLockRW setLocker = new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                // An empty signal gets a zero rectangle and skips the layer read entirely.
                if (PointsCnt == 0)
                {
                    _dataRect = new RectD(0, 0, 0, 0);
                    return true;
                }

                try
                {
                    FileMapperCache.Inst.LockPageUnload();

                    // least significant prob indexer keeps and handles this info.
                    float minVal, maxVal;
                    // Min and max come from the top layer only, so the raw samples are not
                    // scanned.
                    _indexers[_indexers.Count - 1].GetDataRange(out minVal, out maxVal);
                    _dataRect.Bottom = minVal;
                    _dataRect.Top = maxVal;
                    _dataRect.Left = _startTime;

                    // right is starttime + PointsCnt * _dT
                    _dataRect.Right = _startTime + _dT * (PointsCnt - 1);
                }
                catch
                {
                    Crashed = !_fileReadFault;
                    _fileReadFault = true;
                    ret = false;
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            if (Crashed)
                _RaiseFileReadFault();
            return ret;
        }

        #endregion bounds

        #region event gateways

        /// <summary>
        /// Adds 17 bytes after the base data: a type byte of 1, then _startTime and _dT as 8-byte
        /// doubles; ApplyStoredConfig reads them back in the same order.
        /// </summary>
        protected override void lowLayer_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
        {
            base.lowLayer_OnNeedAdditionalInfoForHeader(exInfo);
            exInfo.Add((byte)1); // type of exInfo folows
            exInfo.AddRange(BitConverter.GetBytes(_startTime));
            exInfo.AddRange(BitConverter.GetBytes(_dT));
        }

        #endregion event gateways

        #region data retrieval stuff

        /// <summary>
        /// Reads the bytes written by lowLayer_OnNeedAdditionalInfoForHeader, starting where the
        /// base left readPtr; readPtr is moved forward even when the method returns false.
        /// </summary>
        protected override bool ApplyStoredConfig(byte[] storedExData, ref int readPtr)
        {
            bool ret = base.ApplyStoredConfig(storedExData, ref readPtr);

            // At least one type byte and two doubles must remain, or the header is taken as
            // damaged.
            if (storedExData.Length < readPtr + sizeof(byte) + sizeof(double) * 2)
                return false;

            byte type = storedExData[readPtr++];
            // Only type 1 is known; any other tag makes the header invalid.
            if (type == 0 || type > 1)
                return false;

            if (type == 1)
            {
                if (storedExData.Length < readPtr + sizeof(double) * 2)
                    return false;
                _startTime = BitConverter.ToDouble(storedExData, readPtr);
                readPtr += sizeof(double);
                _dT = BitConverter.ToDouble(storedExData, readPtr);
                readPtr += sizeof(double);

                // A NaN or infinite value, or a step of zero or less, would give sample times that
                // cannot be used.
                if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
                    return false;
            }

            return ret;
        }

        /// <summary>
        /// Fetches the probability samples and keeps only position, min and max; on failure data is
        /// emptied and false is returned.
        /// </summary>
        public override bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort)
        {
            GraphSampleProb[] tmpData = new GraphSampleProb[0];
            if (!this.GetGraphData(xAxis, ref tmpData, asyncAbort))
            {
                Array.Resize(ref  data, 0);
                return false;
            }

            if (data == null || data.Length != tmpData.Length)
                Array.Resize(ref data, tmpData.Length);

            for (int i = 0; i < tmpData.Length; i++)
            {
                data[i] = new GraphSample(tmpData[i].ScreenPosX, tmpData[i].MinPoint, tmpData[i].MaxPoint);
            }

            return true;
        }

        /// <summary>
        /// Fills data with one entry per screen column, using the coarsest layer that still has at
        /// least one entry per pixel. Early exits return true with an empty array, because finally
        /// empties data whenever ret is false.
        /// </summary>
        public bool GetGraphData(Axis xAxis, ref GraphSampleProb[] data, AbortFlag asyncAbort)
        {
            bool Crashed = false;
            bool ret = false;
            try
            {
                using (SetLockRW setLocker = new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (this._disposed)
                        return true;

                    // A disposed or zero-width axis has nothing to draw.
                    if (xAxis.Disposed || xAxis.MaxValue == xAxis.MinValue)
                        return true;

                    int count = xAxis.Length;
                    if (count == 0)
                        return true;

                    if (_indexers.Count <= 0)
                    {
                        //returns an empty array
                        return true;
                    }

                    List<GraphSampleProb> tmpData = new List<GraphSampleProb>(count);
                    FileMapperCache.Inst.LockPageUnload();
                    try
                    {
                        // Only a linear axis is supported: if the first and last pixels cover
                        // different time spans, an empty result is returned.
                        double horizontalWeightPerPixel = xAxis.GetPixelWeight(0); // sec/pixel
                        // if pixel weight changes on the view -> no valid data can be returned; return empty list
                        if (xAxis.GetPixelWeight(xAxis.Length - 1) != horizontalWeightPerPixel)
                        {
                            ret = false;
                            return true;
                        }
                        
                        // to the -all-possible- lowest - layer.
                        double layerWeightPerPixel = horizontalWeightPerPixel / _dT; // samples sec/pixel
                        // Climbs while the next layer still has at least one entry per pixel.
                        // Example: 0.01 s per pixel and dT 0.001 give 10 samples per pixel;
                        // divided by a compression of 100 that is 0.1, so level 0 (raw data) is
                        // used.
                        int graphDataLevel = 0;
                        for (; graphDataLevel < _indexers.Count - 1; graphDataLevel++)
                        {
                            layerWeightPerPixel /= _indexers[graphDataLevel].GetIndexCompression(); // indexer sample sec/pixel
                            if (layerWeightPerPixel < 1)
                                // not enough optimizing spared with current layer, than previous was ok.
                                break;
                        }

                        // retrieve relative to xAxis's value.
                        _indexers[graphDataLevel].GetGraphData(xAxis, this._xAxisAdditionalOffset, asyncAbort, ref tmpData);

                        ret = true;
                    }
                    catch
                    {
                        Crashed = !_fileReadFault;
                        _fileReadFault = true;
                        ret = false;
                    }
                    finally
                    {
                        FileMapperCache.Inst.UnlockPageUnload();
                    }

                    // An abort during the layer read throws the result away even if the read
                    // finished.
                    ret &= !asyncAbort.Aborted; //can't be sure
                    if (ret)
                    {                        
                        // async abort is not supported for transform.
                        Array.Resize(ref data, tmpData.Count);
                        tmpData.CopyTo(data, 0);
                        // Transform is applied to the copied samples in place, after the read and
                        // without abort checks.
                        Transform.ListTransform(data);
                    }

                    return ret;
                }
            }
            finally
            {
                if (!ret)
                    Array.Resize(ref data, 0);
                if (Crashed)
                    _RaiseFileReadFault();
            }
        }

        /// <summary>
        /// Copies up to count raw samples starting at index; an index outside 0..PointsCnt gives an
        /// empty array and true.
        /// </summary>
        public override bool GetTableData(long index, int count, ref DataSample[] data)
        {
            bool retVal = true;
            bool Crashed = false;
            using (SetLockRW setLocker = new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                data = null;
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
                // Clamps the window to the data; with 100 points, index 95 and count 10, only 5
                // are returned.
                if (index + count > PointsCnt)
                {
                    count = (int)(PointsCnt - index);
                }

                FileMapperCache.Inst.LockPageUnload();
                try
                {                    
                    retVal &= _GetMyLowIndexer().GetTableData(index, count, this._xAxisAdditionalOffset, ref data);
                }
                catch
                {
                    Crashed = !_fileReadFault;
                    _fileReadFault = true;
                    retVal = false;
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }

                // Transform runs only when the read succeeded and a transform is set.
                if (retVal && !Transform.IsEmpty())
                {
                    Transform.ListTransform(data);
                }
            }
            if (Crashed)
                _RaiseFileReadFault();
            return retVal;
        }

        /// <summary>
        /// Indexes past the end are clamped to the last sample; with start 0, no offset, dT 0.5 and
        /// 4 points, index 10 gives 1.5.
        /// </summary>
        public override double GetPointTime(long nIndex)
        {
            if (nIndex >= this.PointsCnt)
                nIndex = this.PointsCnt - 1;
            return this._startTime + base.XAxisAdditionalOffset + nIndex * _dT;
        }

        /// <summary>
        /// Returns the first index whose time is at or after x, clamped to 0..PointsCnt, where
        /// PointsCnt means after the last point.
        /// </summary>
        public override long FindPointByX(double x)
        {
                // Example: origin 0, dT 0.5 and x 1.2 give ceil(2.4) = 3; point 3 is at 1.5 and
                // point 2 at 1.0 < 1.2, so 3 is returned.
                long nIndex = (long)Math.Ceiling((x - (this._xAxisAdditionalOffset + this._startTime)) / _dT);
                if (nIndex <= 0)
                    return 0;
                if (nIndex >= this.PointsCnt)
                    return this.PointsCnt;
                else
                {
                    // The two nudges correct ceil when the floating-point division lands one step
                    // off.
                    if (this._startTime + this._xAxisAdditionalOffset + nIndex * _dT < x)
                        return nIndex + 1;
                    else if (this._startTime + this._xAxisAdditionalOffset + (nIndex - 1) * _dT >= x)
                        return nIndex - 1;
                    else return nIndex;
                }
        }

        #endregion data retrieval stuff
        
        #region add/del samples stuff

       
        /// <summary>adds an array of new samples to this signal's end</summary>
        /// <param name="samples">new samples in an array</param>
        /// <returns>how many samples are added to this signal</returns>
        public uint AddSamples(double startTime, double dT, DataSampleFix sample)
        {
            // Wraps one sample in a list so the main overload does all the checks and locking.
            List<DataSampleFix> samples = new List<DataSampleFix>(1); samples.Add(sample);
            return AddSamples(startTime, dT, samples);
        }
        /// <summary>adds an array of new samples to this signal's end</summary>
        /// <param name="samples">new samples in an array</param>
        /// <returns>how many samples are added to this signal</returns>
        public uint AddSamples(DataSampleFix sample)
        {
            List<DataSampleFix> samples = new List<DataSampleFix>(1); samples.Add(sample);
            // NaN times mean the stored start and step are used; the call adds nothing if none are
            // known yet.
            return AddSamples(double.NaN, double.NaN, samples);
        }
        /// <summary>adds an array of new samples to this signal's end</summary>
        /// <param name="samples">new samples in an array</param>
        /// <returns>how many samples are added to this signal</returns>
        public uint AddSamples(List<DataSampleFix> samples)
        {
            return AddSamples(double.NaN, double.NaN, samples);
        }
        /// <summary>
        /// adds an array of new samples to this signal's end
        /// If startTime and/or dTime is nan, than this value somehow has to be known by this class. (eg already open or created with them)
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="dTime"></param>
        /// <param name="samples"></param>
        /// <returns></returns>
        public uint AddSamples(double startTime, double dT, List<DataSampleFix> samples)
        {
            // Appends samples under the write lock and passes them to the raw layer, which updates
            // the upper layers. Returns the number of samples handed on, even when the store
            // reports a write fault; 0 comes back on dispose, a missing time base, an empty list
            // or an exception.
            uint retVal = 0;
            bool storeWriteError = false, storeWriteRestored = false;

            bool Crashed = false;
            using (SetLockRW setLocker = new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                if (this._disposed == true)
                {
                    return 0;
                }
                long oldPointsCnt = _indexers[0].FullPointsCnt;

                // store time if needed
                bool existingConfig = Check.Valid(_startTime) && Check.Valid(_dT);
                // Given times replace the stored ones only while none are known or the signal is
                // still empty, so existing points never move; otherwise they are ignored.
                if (Check.Valid(startTime) && Check.Valid(dT))
                {
                    if (!existingConfig || oldPointsCnt == 0)
                    {
                        _startTime = startTime;
                        _dT = dT;
                    }
                }
                else
                {
                    if (!existingConfig)
                    {
                        return 0;
                    }
                }

                // do not add empty pack
                if (samples.Count == 0)
                {
                    return 0;
                }

                // On the first data the old value bounds are cleared so that only the new samples
                // set them.
                if (oldPointsCnt == 0)
                {
                    _dataRect.Top = _dataRect.Bottom = double.NaN;
                    _dataRect.Left = _startTime;
                }

                for (int i = 0; i < samples.Count; i++)
                {
                    // Discontinuity markers carry no real value and do not widen the bounds.
                    if (!samples[i].IsDiscontinuity)
                    {
                        if (double.IsNaN(_dataRect.Top) || samples[i].Value > _dataRect.Top)
                            _dataRect.Top = samples[i].Value;
                        if (double.IsNaN(_dataRect.Bottom) || samples[i].Value < _dataRect.Bottom)
                            _dataRect.Bottom = samples[i].Value;
                    }
                }

                try
                {
                    // The packet carries the time base and the old point count so the layers can
                    // place the new samples after the existing ones.
                    if (!_GetMyLowIndexer().AddSamples(new DataPacket_DataSampleFix(_startTime, _dT, oldPointsCnt, samples), _indexers))
                    {
                        // Write-fault and restored events fire only when the state changes, not on
                        // every failed or successful write.
                        if (!_fileWriteFault)
                        {
                            _fileWriteFault = true;
                            storeWriteError = true;
                        }
                    }
                    else if (_fileWriteFault)
                    {
                        _fileWriteFault = false;
                        storeWriteRestored = true;
                    }

                    _dataRect.Right = _startTime + _dT * (_indexers[0].FullPointsCnt - 1);
                    retVal += (uint)samples.Count;
                }
                catch
                {
                    Crashed = !_fileReadFault;
                    _fileReadFault = true;
                }
            }

            // Raised after the lock is released; the early returns inside the lock skip every
            // event.
            _RaiseDataChanged();
            if (Crashed)
                _RaiseFileReadFault();
            if (storeWriteError)
                _RaiseFileWriteFault();
            else if (storeWriteRestored)
                _RaiseFileWriteRestored();

            return retVal;
        }

        #endregion add/del samples stuff

        #region export

        /// <summary>
        /// Fills an empty signal from stored files. On any failure all layers and the files they
        /// used are removed before the exception is rethrown; logLine reports a damaged header or
        /// lost points.
        /// </summary>
        public override void ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate RestoreProgressUpdate, out string logLine)
        {
            if (PointsCnt > 0)
            {
                logLine = GraphComponent.Graph.LocalizableResources.GetString("Sig_RstrErr_InvalidDestSignal");
                throw new Exception(logLine);
            }
            logLine = "";

            bool dataLost = false;
            long totPointsCnt = 0, processed = 0;

            FileMapperStorage_DataSampleFix srcStorage = null;
            bool locked = false;
            try
            {
                // add all samples
                sourcePathAndFileMask = sourcePathAndFileMask.Replace("{0}", "0{0}");

                long retrievedPointsCntinHeader;
                long dataBytes;
                byte[] ExconfigFromFile;
                srcStorage = FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.OpenStorageForRestore(sourcePathAndFileMask, out retrievedPointsCntinHeader, out dataBytes, out ExconfigFromFile);

                int readPtr = 0;
                // The header counts as damaged if the stored config is rejected, leaves bytes
                // unread or reports zero points. Import still goes on, and only aborts if no
                // usable time base is left.
                if (!this.ApplyStoredConfig(ExconfigFromFile, ref readPtr) || readPtr != ExconfigFromFile.Length || retrievedPointsCntinHeader == 0)
                {
                    logLine = String.Format(GraphComponent.Graph.LocalizableResources.GetString("Sig_RstrErr_HeaderDamaged"), Name);
                    if (!Check.Valid(_startTime) || !Check.Valid(_dT) || _dT <= 0)
                        throw new Exception(logLine);
                }

                if (retrievedPointsCntinHeader == 0)
                    dataLost = true;

                // dataBytes is compared with a per-point counter below, so it acts as a count of
                // points.
                if (dataBytes > 0)
                {
                    long alreadyProcessed = 0;
                    List<DataSampleFix> tmpSamples = new List<DataSampleFix>(100000);

                    FileMapperCache.Inst.LockPageUnload();
                    locked = true;

                    FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.PointerInFile pointer = srcStorage.GetPointIterator(0);

                    while (alreadyProcessed < dataBytes)
                    {
                        // Pages may have been unloaded while AddSamples ran, so the iterator must
                        // be updated after pinning them again.
                        if (!locked)
                        {
                            FileMapperCache.Inst.LockPageUnload();
                            locked = true;
                            pointer.UpdatePointerAfterCacheOptimize();
                        }

                        long toProcess = Math.Min(100000, dataBytes - alreadyProcessed);
                        tmpSamples.Clear();

                        DataSampleFix curPoint = new DataSampleFix();
                        Exception caughtEx = null;
                        try
                        {
                            for (long i = 0; i < toProcess; i++)
                            {
                                // A read failure or the end of the data shortens dataBytes to what
                                // was read, which ends the outer loop after this chunk.
                                if (!pointer.GetCurPoint(ref curPoint))
                                {
                                    dataBytes = alreadyProcessed;
                                    break;
                                }
                                tmpSamples.Add(curPoint);
                                alreadyProcessed++;
                                if (!pointer.MoveNext())
                                {
                                    dataBytes = alreadyProcessed;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is kept so the samples already read in this chunk are
                            // still added before it is rethrown.
                            caughtEx = ex;
                        }

                        FileMapperCache.Inst.UnlockPageUnload();
                        locked = false;

                        // Fewer stored samples than planned, including a chunk cut short, marks
                        // data as lost.
                        if (AddSamples(tmpSamples) != toProcess)
                            dataLost = true;

                        // progress
                        processed = alreadyProcessed * DataSampleProb.SizeOfStatic();
                        // Progress is a byte estimate; totPointsCnt is not updated here, so once
                        // the estimate passes 2,000,000 every later chunk reports.
                        if (processed - totPointsCnt > 1000000 * 2 && RestoreProgressUpdate != null)
                        {
                            RestoreProgressUpdate(processed);
                        }

                        if (caughtEx != null)
                        {
                            throw caughtEx;
                        }
                    }
                }

                // no problems have occured
                if (PointsCnt == 0 && !allowEmptyFile)
                {
                    throw new Exception(Graph.LocalizableResources.GetString("Sig_RstrErr_EmptySignalFile"));
                }

                // With a header count of 1000 and 900 points restored, the log adds that 100
                // points could not be restored.
                if (dataLost || retrievedPointsCntinHeader != PointsCnt)
                {
                    if (logLine.Length > 0)
                        logLine += "\r\n";
                    logLine += String.Format(GraphComponent.Graph.LocalizableResources.GetString("Sig_RstrInf_SignalRestored"), Name);
                    // A header without a count falls back to the number of points actually found.
                    if (retrievedPointsCntinHeader == 0)
                        retrievedPointsCntinHeader = dataBytes;
                    if (retrievedPointsCntinHeader != PointsCnt)
                    {
                        if (retrievedPointsCntinHeader > PointsCnt)
                            logLine = logLine + "(" + String.Format(GraphComponent.Graph.LocalizableResources.GetString("Sig_RstrInf_NotRestorablePointsInfo"), retrievedPointsCntinHeader - PointsCnt) + ")";
                        else
                            logLine = logLine + "(" + String.Format(GraphComponent.Graph.LocalizableResources.GetString("Sig_RstrInf_AdditionalRestoredPointsInfo"), PointsCnt - retrievedPointsCntinHeader) + ")";
                    }
                }
            }
            catch
            {
                // removed files created in the process
                List<string> nameList = this.UsedFiles;
                // The file list is taken before the layers are disposed and cleared, which leaves
                // the signal with no layers.
                using (SetLockRW setLocker = new SetLockRW(_locker, SetLockRW.Access.Write))
                {
                    foreach (SignalLayerFixedFreq i in _indexers)
                    {
                        i.Dispose();
                    }
                    _indexers.Clear();
                }
                foreach (string name in nameList)
                {
                    try
                    {
                        File.Delete(name);
                    }
                    catch
                    {
                        // deletion of garbage goes wrong. it' just garbae; no matter.
                    }
                }
                // Delete errors are ignored so the original exception still reaches the caller.
                throw;
            }
            finally
            {
                // The page lock may still be held if the exception came while a chunk was being
                // read.
                if (locked)
                    FileMapperCache.Inst.UnlockPageUnload();
                locked = false;

                if (srcStorage != null)
                    srcStorage.Dispose();
            }

        }
        #endregion export
    }
}
