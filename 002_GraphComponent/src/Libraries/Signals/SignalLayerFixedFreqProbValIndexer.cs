/*
 * Builds and maintains one upper level of a stack of compressed signal layers, where each point
 * unions 20 consecutive points of the layer below into a DataRangeFixProb so that zoomed-out
 * graphs need few reads. Data arrives through AddSamples from the layer below. It is first merged
 * into a partial last point, then grouped, stored and pushed on to the next layer in the shared
 * indexers list. That next layer is created from stored data once this layer reaches 20000 points.
 * On reopen the constructor checks this layer's count against the lower layer and trims surplus
 * points in in place restore mode, while time lookups are delegated downward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Libraries.Signals
{
    public class SignalLayerFixedFreqProbValIndexer : SignalLayerFixedFreq
    {
        public override FileMapperStorage Storage { get { return _storage; } }
        readonly FileMapperStorage_DataRangeFixProb _storage;

        /// <summary>
        /// Compression of this layer relative to the bottom layer: the previous layer's compression
        /// factor, multiplied by that layer's own LayerMultiplicator when it is also an indexer;
        /// with a factor of 20 per step, two indexers up this gives 400.
        /// </summary>
        readonly long LayerMultiplicator;
        /// <summary>
        /// Selects the ProbabilitySamples or SingleValues flag in the file type and is passed
        /// unchanged to every layer this one creates.
        /// </summary>
        readonly bool _lowLayerUsesProbSamples;

        /// <summary>
        /// Сколько элементов последней сжатой точки вставленно в _prevLevelIndexer
        /// Если == 0, то нужно добавлять пустую сжатую точку в Storage
        /// </summary>
        int _lastPointCompress;

        /// <summary>
        /// Layer directly below; it supplies FullPointsCnt, the time lookup and the point count
        /// checked on reopen.
        /// </summary>
        readonly SignalLayerFixedFreq _prevLevelIndexer;

        internal SignalLayerFixedFreqProbValIndexer(string FileNameMask, SignalLayerFixedFreq previousIndexer,
            LoadReason reason, bool lowLayerUsesProbSamples, long pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, previousIndexer.ThisIndexerIndex + 1, pointsCntBeforeFirstStore, errReger)
        {
            _lowLayerUsesProbSamples = lowLayerUsesProbSamples;

            _prevLevelIndexer = previousIndexer;
            LayerMultiplicator = previousIndexer.GetIndexCompression();            
            if (_prevLevelIndexer is SignalLayerFixedFreqProbValIndexer)
                LayerMultiplicator *= (_prevLevelIndexer as SignalLayerFixedFreqProbValIndexer).LayerMultiplicator;

            long fixedPointsCnt = 0;
            if (reason == LoadReason.CreateMemoryBased)
                _storage = FileMapperStorage_DataRangeFixProb.CreateNewMemoryStorage();
            else
            {
                // Inserts the layer index before the placeholder, so a mask "sig{0}.dat" at index
                // 2 becomes "sig2{0}.dat" and each layer gets its own files.
                string fileNameMaskEx = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
                SignalType type = SignalType.FixedFreq | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
                if (lowLayerUsesProbSamples)
                    type |= SignalType.ProbabilitySamples;
                else
                    type |= SignalType.SingleValues;

                if (reason == LoadReason.CreateNew)
                {
                    Exception createException;
                    _storage = FileMapperStorage_DataRangeFixProb.CreateNewFileMappingStorage(fileNameMaskEx, type, pointsCntBeforeFirstStore,
                        out createException);

                    // A creation failure is reported only when a registrator was given;
                    // construction continues with whatever storage was returned.
                    if (createException != null && errReger != null)
                        errReger.RaiseFileAccessError(this, createException);
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage_DataRangeFixProb.OpenMappingStorage(fileNameMaskEx, true, type, pointsCntBeforeFirstStore, out fixedPointsCnt);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage_DataRangeFixProb.OpenMappingStorage(fileNameMaskEx, false, type, 0, out fixedPointsCnt);
            }
            // A count fixed by the storage on open marks the layer as auto-restored; the
            // consistency check below can also set this.
            pointsCntWasAutoRestored = fixedPointsCnt != 0;

            if (reason == LoadReason.OpenRead || reason == LoadReason.OpenWrite)
            {
                // On reopen the partial last point must hold the lower layer's remainder after
                // groups of 20, e.g. 45 lower points give 5.
                _lastPointCompress = (int)(previousIndexer.ThisIndexerPointsCnt % 20);

                // Lower points implied by this layer's count: all but the last point are full
                // groups of 20, and the last holds the remainder, or a full 20 when the remainder
                // is 0 and the lower layer is not empty. With 3 points here and 45 below this
                // gives 2*20+5 = 45; with 2 points and 40 below it gives 1*20+0+20 = 40.
                long pointsExpected = Math.Max(0, ThisIndexerPointsCnt - 1) * 20 + _lastPointCompress;
                if (_lastPointCompress == 0 && (previousIndexer.ThisIndexerPointsCnt > 0))
                    pointsExpected += 20;

                // Если не совпадает число точек этого слоя с тем, что есть в нижнем слое, будем делать restoreAuto             
                if (pointsExpected != previousIndexer.ThisIndexerPointsCnt)
                {
                    pointsCntWasAutoRestored = true;

                    // After trimming, the last point is treated as complete, so the next
                    // AddSamples appends instead of merging.
                    _lastPointCompress = 0;

                    // Keeps only the points before the lower layer's last group: 45 lower points
                    // keep 2, and 40 keep 1 because 40/20 is reduced by one when the remainder is
                    // 0. Surplus points are removed in in place restore mode; a shortage is not
                    // filled here.
                    long pointsExpectedInThisLayer = previousIndexer.ThisIndexerPointsCnt / 20;
                    if ((previousIndexer.ThisIndexerPointsCnt % 20) == 0)
                        pointsExpectedInThisLayer = Math.Max(0, pointsExpectedInThisLayer - 1);

                    if (ThisIndexerPointsCnt > pointsExpectedInThisLayer)
                    {
                        _storage.InplaceRestoreModeActivated = true;
                        _storage.RemoveLastPoints(ThisIndexerPointsCnt - pointsExpectedInThisLayer);
                    }
                }
            }

            // The storage's header requests and file access errors are routed to this layer's
            // handlers.
            _storage.OnNeedAdditionalInfoForHeader += _storage_OnNeedAdditionalInfoForHeader;
            _storage.OnFileAccessError += _storage_OnFileAccessError;
        }  

        /// <summary>
        /// Number of lower-layer points folded into the last stored point; 0 when the last point is
        /// complete.
        /// </summary>
        public override int LastPointCompression { get { return _lastPointCompress;  } }

        /// <summary>
        /// Delegates down the chain, so every indexer reports the bottom layer's point count.
        /// </summary>
        public override long FullPointsCnt { get { return _prevLevelIndexer.FullPointsCnt; } }
              
        /// <summary>
        /// Folds a packet of lower-layer points into this layer at 20 per point, topping up a
        /// partial last point first. The new points are then passed up the chain, or the next layer
        /// is built once this one holds 20000 points.
        /// </summary>
        internal override bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> indexers)
        {
            if (samples.PointsCnt == 0)
                return true;

            #region try fix start time
            if (ThisIndexerPointsCnt == 0)
            {                       
                _startTime = samples.StartTime;
                // Each point here spans the previous layer's compression factor of lower steps, so
                // its time step is that many lower dT.
                _dT = samples.dT * _prevLevelIndexer.GetIndexCompression();
            }
            #endregion
            
            int firstPoint = 0;

            #region Merge Last point
            if (_lastPointCompress > 0)
            {
                // Попытаемся добавить точки в последний незаполненный DataSampleFixProb из DataSamplePacket
                firstPoint = (int)(20 - _lastPointCompress);
                // Example: with 15 already merged and a 3-point packet, 5 are wanted but only 3
                // are taken, giving 18 and returning early; a 12-point packet gives 5, completes
                // the point, and the other 7 start a new one.
                firstPoint = Math.Min(firstPoint, samples.PointsCnt);
                var packetWithoutHead = samples.GetRange(0, firstPoint);
                               
                // Это хвост из между priviousIndexer и текущим индексером
                ModifyLastSample(packetWithoutHead, indexers);
                                
                if ((firstPoint + _lastPointCompress) < 20)
                {
                    _lastPointCompress += firstPoint;
                    return true;
                }
                else
                    _lastPointCompress = 0;
            }
            #endregion

            // The whole packet went into the partial point.
            if (firstPoint == samples.PointsCnt)
                return true;

            var toAdd = new List<DataRangeFixProb>((int)(samples.PointsCnt / GetIndexCompression() + 1));
            while (firstPoint < samples.PointsCnt)
            {
                int count = Math.Min(20, samples.PointsCnt - firstPoint);
                DataRangeFixProb dataSampleProb = samples.GetRange(firstPoint, count);
                
                toAdd.Add(dataSampleProb);
                firstPoint += count;
                // The value is 0 on entry to the loop, so afterwards it holds the size of the last
                // group mod 20: 47 points give groups of 20, 20 and 7 and leave 7.
                _lastPointCompress = (_lastPointCompress + count) % 20;
            }

            // т.к. если урвроень верхний, то данные могут не добавиться
            // то и диапазоны записывать - смысла нету, т.к. они будут при добавлении данных
            bool result = _storage.AddPoints(toAdd);

            // During in place restore only this layer is updated; upper layers are not fed.
            if (_storage.InplaceRestoreModeActivated)
                return result;

            // The upper layer receives only the new points, as one packet with this layer's dT,
            // and its own partial-point merge keeps the layers aligned.
            if (indexers.Count > ThisIndexerIndex + 1)
            {
                result &= indexers[ThisIndexerIndex + 1].AddSamples(
                    new DataPacket_DataRangeFixProb(samples.StartTime, _dT, toAdd), indexers);                
            }            
            else
            {
                // The top layer grows a new layer at 20000 points; the points just stored are
                // handed over in memory instead of being read back.
                if (_storage.PointsCnt >= 20000)
                    result &= _CreateAndFillNextLevelIndexer(
                        new DataPacket_DataRangeFixProb(samples.StartTime, _dT, toAdd), indexers, -1);
            }
            return result;
        }

        /// <summary>
        /// Replays pointsCnt stored points from fromPoint into the next layer in batches of up to
        /// 1,000,000, reusing one iterator and one list. Page unloading of the file cache is locked
        /// for each batch and released in finally. A read that fails mid-batch throws
        /// FileLoadException.
        /// </summary>
        protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFixedFreq> indexers)
        {
            var list = new List<DataRangeFixProb>((int)Math.Min(1000000, _storage.PointsCnt));
            bool result = true;
            FileMapperStorage_DataRangeFixProb.PointerInFile pointInFile = null;
            SignalLayerFixedFreq nextIndexer = indexers[ThisIndexerIndex + 1];
            for (long packetFirstPoint = 0; packetFirstPoint < pointsCnt; packetFirstPoint += 1000000)
            {
                FileMapperCache.Inst.LockPageUnload();
                var countInPacket = (int)Math.Min(pointsCnt - packetFirstPoint, 1000000); 
                try
                {                    
                    if (pointInFile == null)
                        pointInFile = _storage.GetPointIterator(fromPoint);

                    list.Clear();
                    DataRangeFixProb dataSample = new DataRangeFixProb();
                    // The iterator starts on fromPoint, so the first batch reads its current
                    // point; later batches first step past the last point of the previous batch.
                    if(!(packetFirstPoint == 0 ? pointInFile.GetCurPoint(ref dataSample) : pointInFile.GetNextPoint(ref dataSample)))
                        throw new FileLoadException();
                    list.Add(dataSample);
                    for (int i = 1; i < countInPacket; i++)
                    {                        
                        if (!pointInFile.GetNextPoint(ref dataSample))
                            throw new FileLoadException();
                        list.Add(dataSample);
                    }
                    // Each batch goes up with this layer's start time and dT, so the next layer
                    // merges it exactly like live data.
                    result &= nextIndexer.AddSamples(
                        new DataPacket_DataRangeFixProb(_startTime, _dT, list), indexers);
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            return result;
        }
        /// <summary>
        /// Creates the layer above, registers it and fills it from stored points. The older points
        /// come from storage, while lastAddedPacket, already stored here, is excluded from the
        /// replay and fed afterwards. Example: 20,010 stored after a 10-point packet means 20,000
        /// are replayed, then the 10 are added from memory.
        /// </summary>
        internal override bool _CreateAndFillNextLevelIndexer(DataPacketFixedFreq lastAddedPacket, List<SignalLayerFixedFreq> indexers,
            long pointsBeforeFirstStore)
        {
            bool result = true;            
            long pointsCntWithoutLastAddedPacket = _storage.PointsCnt;
            if(lastAddedPacket != null)
                pointsCntWithoutLastAddedPacket -=  lastAddedPacket.PointsCnt;
                              
            // A negative value means this layer's own pre-store count divided by 20.
            if (pointsBeforeFirstStore < 0)
                pointsBeforeFirstStore = _PointsCntBeforeFirstStore / 20;
            
            bool tt;
            SignalLayerFixedFreqProbValIndexer nextLayerIndexer;
            // A memory-based layer produces a memory-based next layer with no file mask; otherwise
            // a new file-backed layer is created. The auto-restore flag of the new layer is
            // ignored.
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
                nextLayerIndexer = new SignalLayerFixedFreqProbValIndexer("", this, LoadReason.CreateMemoryBased,
                    _lowLayerUsesProbSamples, 0, _fileAccessErrRegistrator, out tt);
            else // pointcnt only affects to create these
                nextLayerIndexer = new SignalLayerFixedFreqProbValIndexer(FileNameMask, this, LoadReason.CreateNew,
                    _lowLayerUsesProbSamples, pointsBeforeFirstStore, _fileAccessErrRegistrator, out tt);
                       
            // The layer must be registered before filling, because the replay looks up
            // indexers[ThisIndexerIndex + 1].
            indexers.Add(nextLayerIndexer);

            // The new layer inherits restore mode, so its AddSamples also stops propagating during
            // a restore.
            if (Storage.InplaceRestoreModeActivated)            
                nextLayerIndexer.Storage.InplaceRestoreModeActivated = true;

            result &= _AddPointsFromThisLayerToNextLayer(0, pointsCntWithoutLastAddedPacket, indexers);

            if (lastAddedPacket != null && lastAddedPacket.PointsCnt > 0)
                result &= nextLayerIndexer.AddSamples(lastAddedPacket, indexers);

            return result;
        }
        /// <summary>
        /// Enters in place restore mode and trims the layer to removePointsAfterIndex points; 100
        /// stored and 80 requested removes 20, and the trimmed last point counts as complete. A
        /// value at or above the stored count only switches the mode.
        /// </summary>
        internal override void RestoreAuto_Prepare(long removePointsAfterIndex)
        {
            _storage.InplaceRestoreModeActivated = true;
            if (removePointsAfterIndex < _storage.PointsCnt)
            {
                FileMapperCache.Inst.LockPageUnload();
                _storage.RemoveLastPoints(_storage.PointsCnt - removePointsAfterIndex);
                _lastPointCompress = 0;
                FileMapperCache.Inst.UnlockPageUnload();
            }
        }

        /// <summary>
        /// Decodes the stored last point, unions newLastSample into it and writes the bytes back
        /// through the same buffer. The layer above receives the same newLastSample, not the merged
        /// point, so each layer adds only the increment to its own last point.
        /// </summary>
        internal override void ModifyLastSample(DataRangeFixProb newLastSample, List<SignalLayerFixedFreq> indexers)
        {
            byte[] lastPoint = _storage.GetLastPoint();
            DataRangeFixProb lastDataSample = new DataRangeFixProb(lastPoint, 0);
            lastDataSample.Union(ref newLastSample);
            lastDataSample.GetAsByte(ref lastPoint, 0);

            _storage.ModifyLastPoint(lastPoint);

            if (indexers.Count > ThisIndexerIndex + 1)
                indexers[ThisIndexerIndex + 1].ModifyLastSample(newLastSample, indexers);
        }

        /// <summary>
        /// Reads a single compressed point through a new iterator positioned at index.
        /// </summary>
        internal DataRangeFixProb GetRangeX(long index)
        {
            return _storage.GetPointIterator(index).GetCurPoint();
        }
        /// <summary>
        /// The search runs in the layer below, and borders scale by 20 at each step down, e.g.
        /// 3..10 here become 60..200 one layer lower. The returned index is therefore in the bottom
        /// layer's units.
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            return _prevLevelIndexer.FindPointIndexByTime(time, nLeftBorder * 20, nRightBorder * 20);
        }

        public override bool Store(bool setReadonly)
        {
            // Without storage there is nothing to write.
            if (_storage == null)
                return false;

            return _storage.StoreFile(setReadonly);
        }
        
        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            // Forces the indexer type flags and the same per-layer mask as the constructor.
            type |= SignalType.Memory | SignalType.FixedFreq | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }

        /// <summary>
        /// Builds one range sample per pixel on a linear axis by unioning all compressed points
        /// that fall into that pixel. If a pixel covers less than one compressed point, no samples
        /// are produced.
        /// </summary>
        internal override void GetGraphData(IAxis xAxis, double additionalXAxisOffset, AbortFlag asyncAbort,
            ref List<GraphSampleProb> data_samples)
        {
            var pixelCount = xAxis.Length;
            // The caller's list is reused: it is cleared and given capacity for one entry per
            // pixel.
            if (data_samples == null)
                data_samples = new List<GraphSampleProb>(pixelCount);
            else
            {
                data_samples.Clear();
                if (data_samples.Capacity < pixelCount)
                    data_samples.Capacity = pixelCount;
            }

            if (Storage.CurMode == FileMapperStorage.StorageModeEx.Failed)
                return;

            long pointsCnt = ThisIndexerPointsCnt;
            if (pointsCnt == 0)
                return;

            // Equal pixel weights at both ends are required, so only uniform axes are drawn.
            double pixelShift = xAxis.GetPixelWeight(0);
            if (pixelShift != xAxis.GetPixelWeight(xAxis.Length))
                return;

            int startPixel = 0;
            int endPixel = xAxis.Length - 1;
            if (endPixel < startPixel)
                return;
                        
            // Compressed points are placed at the middle of their time span.
            double firstPointTime = _startTime + _dT / 2.0 + additionalXAxisOffset;
            double startPixelTime = xAxis.ScreenToValue(0);
            double pixelWidthInternalPoints = pixelShift / _dT;
            double internalPointWidthInPixels = _dT / pixelShift;
            // startPixel becomes the pixel containing the first point, and startPixelTime moves to
            // that pixel's left edge.
            if (startPixelTime < firstPointTime)
            {
                startPixel = (int)Math.Floor((firstPointTime - startPixelTime) / pixelShift);
                startPixelTime += startPixel * pixelShift;
            }

            double firstPixelInternalPointStart = (startPixelTime - firstPointTime) / _dT;

            if (pixelWidthInternalPoints < 1)
                return;

            // First point at or after the start pixel's left edge.
            long firstPointToTake = (long)Math.Ceiling(firstPixelInternalPointStart); 
            if (firstPointToTake < 0)
                firstPointToTake = 0;
            if (firstPointToTake >= FullPointsCnt)
                return;

            // Offset of that point inside the current pixel, in pixels.
            double curPixelPointStart = (firstPointTime + firstPointToTake * _dT - startPixelTime) / pixelShift; // pixels
            // значения хранятся между пикселями, но инфу о них мы сохраняем в сами пиксели 
            // по этому, чтобы рисовалось корректно - надо хранить сохраняемый диапазон в пикселе ДО этого диапаза - этот пиксель - левая граница.
            var smpl = _storage.GetPointIterator(firstPointToTake);            

            var initSample = DataRangeFixProb.CreateNaN();
            var curSample = new DataRangeFixProb();
            
            for (int curPixel = startPixel; curPixel <= endPixel; curPixel++)
            {                
                var rangeSample = initSample;
                if (smpl.GetCurPoint(ref rangeSample) == false)
                    break;

                // Points for this pixel are those at offsets up to and including its right edge.
                // With 2.5 points per pixel and offset 0.2, 1 + floor(0.8 * 2.5) = 3 points are
                // taken, at 0.2, 0.6 and 1.0.
                int pixelSampleTo = 1 + (int)Math.Floor((1 - curPixelPointStart) * pixelWidthInternalPoints);
                // Clamped to the points left in this layer.
                if (pixelSampleTo + firstPointToTake > pointsCnt)
                    pixelSampleTo = (int)(pointsCnt - firstPointToTake);                

                for (int i = 1; i < pixelSampleTo; i++)
                {
                    if (smpl.GetNextPoint(ref curSample) == false)
                        break;

                    rangeSample.Union(ref curSample);
                }
                
                firstPointToTake += pixelSampleTo;
                // Offset of the next point in the next pixel: 0.2 + 3 * 0.4 - 1 = 0.4 in the
                // example above.
                curPixelPointStart += pixelSampleTo * internalPointWidthInPixels - 1;
                
                data_samples.Add(rangeSample.CreateGraphSampleProb(curPixel,false));

                // Steps past the last point used; the loop ends when the data runs out.
                if (smpl.MoveNext() == false)
                    break;
            }
        }

        /// <summary>
        /// Computes min and max over all points, skipping leading points whose bounds are NaN. An
        /// empty layer, or one whose points all have NaN bounds, yields NaN, and later NaN values
        /// are ignored because comparisons with NaN are false.
        /// </summary>
        internal override void GetDataRange(out float minValue, out float maxValue)
        {
            if (ThisIndexerPointsCnt == 0)
            {
                minValue = float.NaN;
                maxValue = float.NaN;
                return;
            }

            FileMapperStorage_DataRangeFixProb.PointerInFile iterator = _storage.GetPointIterator(0);
            DataRangeFixProb curPoint = new DataRangeFixProb();
            iterator.GetCurPoint(ref curPoint);
            minValue = curPoint.MinSample.Value;
            maxValue = curPoint.MaxSample.Value;

            while ((float.IsNaN(minValue) || float.IsNaN(maxValue)) && iterator.GetNextPoint(ref curPoint))
            {
                minValue = curPoint.MinSample.Value;
                maxValue = curPoint.MaxSample.Value;
            }
            
            while (iterator.GetNextPoint(ref curPoint))
            {
                if (minValue > curPoint.MinSample.Value)
                    minValue = curPoint.MinSample.Value;

                if (maxValue < curPoint.MaxSample.Value)
                    maxValue = curPoint.MaxSample.Value;                              
            }
        }
    }
}
