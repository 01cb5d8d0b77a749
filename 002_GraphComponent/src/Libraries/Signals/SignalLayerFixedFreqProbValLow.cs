/*
 * Bottom layer of the same stack: it stores raw fixed-frequency probability samples, one point per
 * sample, in memory or in a file-mapped store. AddSamples stores each packet and forwards it
 * unchanged to layer 1 in the shared indexers list, or creates that layer from stored data once
 * 20000 samples exist. Because samples are evenly spaced, time-to-index lookups are computed
 * directly, and graph, table and range queries read through storage iterators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;


namespace Libraries.Signals
{
    public class SignalLayerFixedFreqProbValLow : SignalLayerFixedFreq
    {
        public override FileMapperStorage Storage { get { return _storage; } }
        readonly FileMapperStorage_DataSampleFixProb _storage;

        internal SignalLayerFixedFreqProbValLow(string FileNameMask, LoadReason reason, long pointsCntBeforeFirstStore,
            IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
        {
            long fixedSamplesCnt = 0;
            if (reason == LoadReason.CreateMemoryBased)
                _storage = FileMapperStorage_DataSampleFixProb.CreateNewMemoryStorage();
            else
            {
                string fileNameMaskEx = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
                SignalType type = SignalType.FixedFreqProbVal;

                if (reason == LoadReason.CreateNew)
                {
                    Exception createException;
                    _storage = FileMapperStorage_DataSampleFixProb.CreateNewFileMappingStorage(fileNameMaskEx, type, pointsCntBeforeFirstStore, out createException);
                    if (createException != null && errReger != null)
                        errReger.RaiseFileAccessError(this, createException);
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage_DataSampleFixProb.OpenMappingStorage(fileNameMaskEx, true, type, pointsCntBeforeFirstStore, out fixedSamplesCnt);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage_DataSampleFixProb.OpenMappingStorage(fileNameMaskEx, false, type, 0, out fixedSamplesCnt);
            }

            // Set when opening fixed the stored count; this layer has no lower layer to check
            // against.
            pointsCntWasAutoRestored = fixedSamplesCnt != 0;
           
            _storage.OnNeedAdditionalInfoForHeader += _storage_OnNeedAdditionalInfoForHeader;
            _storage.OnFileAccessError += _storage_OnFileAccessError;
        }  

        /// <summary>
        /// As the bottom layer, its own count is the full count.
        /// </summary>
        public override long FullPointsCnt { get { return ThisIndexerPointsCnt; } }
        /// <summary>
        /// Each stored point is one sample, so compression is 1.
        /// </summary>
        public override int LastPointCompression { get { return 1; } }

        /// <summary>
        /// Reads one point by index; assumeOptimizedLockCall only chooses GetPointInternal over
        /// GetPoint. A null result throws FileLoadException.
        /// </summary>
        internal DataSampleFixProb GetSample(long index, bool assumeOptimizedLockCall)
        {
            var blob = assumeOptimizedLockCall ?
                _storage.GetPointInternal(index) :
                _storage.GetPoint(index);

            if (blob == null)
                throw new FileLoadException();

            return new DataSampleFixProb(blob);            
        }

        /// <summary>
        /// Чем выше число, тем в меньшей прогрессии мы записываем в файл, 
        /// тем с большей частотой сбрасывается верхний слой
        /// Но тем больше раз дублируются данные в файлах.
        /// </summary>
        const int indexCompression = 20; // злесь указывать прогрессию, а в layerMultiplicator настоящее значение

        /// <summary>
        /// Counts the layers needed for the current size, adding one each time the count is still
        /// at least 20000 and then dividing it by indexCompression, rounded up. For example,
        /// 500,000 samples give 25,000 and then 1,250, so 3 layers. The constant does not affect
        /// the literal 20 used by SignalLayerFixedFreqProbValIndexer.
        /// </summary>
        public override int GetNeededIndexersCnt()
        {
            int layersCnt = 1;
            long smplCnt = ThisIndexerPointsCnt;
            while (smplCnt >= 20000)
            {
                smplCnt = smplCnt / indexCompression + (uint)(smplCnt % indexCompression > 0 ? 1 : 0);                
                layersCnt++;
            }            
            return layersCnt;
        }

        /// <summary>
        /// Accepts only DataPacket_DataSampleFixProb packets and returns false for any other. Raw
        /// samples are stored, then the same packet goes to layer 1, which groups them by 20, or
        /// layer 1 is created once 20000 samples are stored.
        /// </summary>
        internal override bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> indexers)
        {
            DataPacket_DataSampleFixProb dataProb = samples as DataPacket_DataSampleFixProb;
            if (dataProb == null)
                return false;

            if (dataProb.PointsCnt == 0)
                return true;

            // The first data fixes the time origin and step.
            if(FullPointsCnt == 0)
            {
                _startTime = dataProb.StartTime;
                _dT = dataProb.dT;
            }
                
            // this layer should be layer uin index == 0, 
            // because only it works with actual currency values.
            // also only probVal has PrevLayer == null, so it doesn't use LastPointCompression

            // т.к. если урвроень верхний, то данные могут не добавиться
            // то и диапазоны записывать - смысла нету, т.к. они будут при добавлении данных
            bool result = _storage.AddPoints(dataProb._data);
            if (_storage.InplaceRestoreModeActivated)
                return result;

            if (indexers.Count > 1)
            {
                result &= indexers[1].AddSamples(samples, indexers);                
            }
            else
            {                
                if (_storage.PointsCnt >= 20000)
                    result &= _CreateAndFillNextLevelIndexer(dataProb, indexers, -1);
            }
            
            return result;
        }

        /// <summary>
        /// Batches work as in the indexer, but each packet also carries the index of its first
        /// point. Between batches the iterator is advanced once before its current point is read.
        /// </summary>
        protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFixedFreq> indexers)
        {
            var list = new List<DataSampleFixProb>((int)Math.Min(1000000, _storage.PointsCnt));
            bool result = true;
            FileMapperStorage.PointerInFile pointInFile = null;
            SignalLayerFixedFreq nextIndexer = indexers[ThisIndexerIndex + 1];
            for (long packetFirstPoint = 0; packetFirstPoint < pointsCnt; packetFirstPoint += 1000000)
            {
                FileMapperCache.Inst.LockPageUnload();
                int countInPacket = (int)Math.Min(pointsCnt - packetFirstPoint, 1000000);
                try
                {                    
                    list.Clear();
                    byte[] blob;
                    if (pointInFile == null)
                        pointInFile = _storage.GetPointIterator(fromPoint);
                    else if (!pointInFile.GetNextPoint(out blob)) throw new FileLoadException();
                    
                    if(!pointInFile.GetCurPoint(out blob)) throw new FileLoadException();
                    list.Add(new DataSampleFixProb(blob, 0));
                    for (int i = 1; i < countInPacket; i++)
                    {                        
                        if (!pointInFile.GetNextPoint(out blob)) throw new FileLoadException();
                        list.Add(new DataSampleFixProb(blob));
                    }

                    // fromPoint + packetFirstPoint fills the packet's first-point index.
                    DataPacket_DataSampleFixProb newPacket = new DataPacket_DataSampleFixProb(
                        _startTime, _dT, fromPoint + packetFirstPoint, list);

                    result &= nextIndexer.AddSamples(newPacket, indexers);
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }                
            }
            return result;
        }
        /// <summary>
        /// Replays stored points as the indexer does: lastAddedPacket is already stored and is fed
        /// after the older points. The new layer comes from the overridable _CreateNextIndexer.
        /// </summary>
        internal override bool _CreateAndFillNextLevelIndexer(DataPacketFixedFreq lastAddedPacket, List<SignalLayerFixedFreq> indexers, long pointsBeforeFirstStore)
        {
            bool result = true;
            long pointsCntWithoutLastAddedPacket = _storage.PointsCnt;
            if (lastAddedPacket != null)
                pointsCntWithoutLastAddedPacket -= lastAddedPacket.PointsCnt;
                       
            var nextLayerIndexer = _CreateNextIndexer(pointsBeforeFirstStore);
            // The layer is registered before the replay, which reads indexers[ThisIndexerIndex +
            // 1].
            indexers.Add(nextLayerIndexer);

            if (Storage.InplaceRestoreModeActivated)
                nextLayerIndexer.Storage.InplaceRestoreModeActivated = true;

            result &= _AddPointsFromThisLayerToNextLayer(0, pointsCntWithoutLastAddedPacket, indexers);

            if (lastAddedPacket != null && lastAddedPacket.PointsCnt > 0)
                result &= nextLayerIndexer.AddSamples(lastAddedPacket, indexers);

            return result;
        }
       
        /// <summary>
        /// Trimming applies only to upper layers; calling it on the bottom layer throws.
        /// </summary>
        internal override void RestoreAuto_Prepare(long removePointsAfterIndex)
        {
            throw new Exception("This method could be called only for indexers of upper level");
        }

        /// <summary>
        /// Builds layer 1 with lowLayerUsesProbSamples set. A negative override means this layer's
        /// pre-store count divided by indexCompression, and memory-based storage yields a
        /// memory-based layer.
        /// </summary>
        protected virtual SignalLayerFixedFreqProbValIndexer _CreateNextIndexer(long pointsCountBeforeFirstStoreOverride)
        {
            if (pointsCountBeforeFirstStoreOverride < 0)
                pointsCountBeforeFirstStoreOverride =
                    _PointsCntBeforeFirstStore / indexCompression;

            bool tt;
            SignalLayerFixedFreqProbValIndexer newLayer;
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
                newLayer = new SignalLayerFixedFreqProbValIndexer("", this, LoadReason.CreateMemoryBased,
                    true,
                    0, _fileAccessErrRegistrator, out tt);
            else // pointcnt only affects to create these
                newLayer = new SignalLayerFixedFreqProbValIndexer(FileNameMask, this, LoadReason.CreateNew,
                    true,
                    pointsCountBeforeFirstStoreOverride, _fileAccessErrRegistrator, out tt);
            return newLayer;
        }


        /// <summary>
        /// Fixed frequency lets the index be computed directly as ceil((time - start) / dT),
        /// clamped to [nLeftBorder, nRightBorder]. With start 0, dT 0.5 and time 1.2 the result is
        /// ceil(2.4) = 3. An empty layer returns nLeftBorder.
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            if (_storage.PointsCnt == 0)
                return nLeftBorder;

            double realIndexD = Math.Ceiling((time - _startTime) / _dT);

            if (realIndexD < nLeftBorder)
                return nLeftBorder;

            if (realIndexD >= nRightBorder)
                return nRightBorder;

            long realIndex = ((long)realIndexD); 
            return realIndex;
        }

        /// <summary>
        /// Fills data with up to count samples from fromIndex, each timed at start + offset + index
        /// * dT and valued by valueType. A negative fromIndex, or one at or past the end, gives an
        /// empty array. count is cut to the points left: 100 points, fromIndex 95 and count 10 give
        /// 5.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, double xAxisAdditionalOffset, RequestGoal valueType, ref DataSample[] data)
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
                count = (int)(ThisIndexerPointsCnt - fromIndex);

            Array.Resize(ref data, count);

            var smpl = _storage.GetPointIterator(fromIndex);
            
            var curSmplP = smpl.GetCurPoint();            
            double startTime = _startTime + xAxisAdditionalOffset;
            for (int i = 0; i < count; i++)
            {
                double pointTime = startTime + (fromIndex + i) * _dT;
                data[i] = new DataSample(pointTime, curSmplP.Value((RequestGoal)valueType));
                // If the iterator runs out early, the remaining entries are not written.
                if (!smpl.GetNextPoint(ref curSmplP))
                    break;
            }
            return true;
        }
        /// <summary>
        /// Uses the same range rules as the overload above, but copies the min, max and average of
        /// each sample.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, double xAxisAdditionalOffset, ref DataSampleProb[] data)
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
                count = (int)(ThisIndexerPointsCnt - fromIndex);
            
            Array.Resize(ref data, count);

            var smpl = _storage.GetPointIterator(fromIndex);
            
            var curSmpl = DataSampleFixProb.Discontinuity;
            double startTime = _startTime + xAxisAdditionalOffset;            
            for (int i = 0; i < count; i++)
            {
                smpl.GetCurPoint(ref curSmpl);                
                var time = startTime + (fromIndex + i) * _dT;
                data[i].Time = time;
                data[i].ValueMin = curSmpl.ValueMin;
                data[i].ValueMax = curSmpl.ValueMax;
                data[i].ValueAverage = curSmpl.ValueAverage;

                // MoveNext advances before the next GetCurPoint read.
                if (!smpl.MoveNext())
                    break;
            }
            return true;
        }
        public override bool Store(bool setReadonly)
        {
            if (_storage == null)
                return false;

            return _storage.StoreFile(setReadonly);
        }

        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            // Forces the bottom-layer type flags and the per-layer mask.
            type |= SignalType.Memory | SignalType.FixedFreqProbVal;
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }

        /// <summary>
        /// Draws raw samples on a linear axis in two ways. With at least one sample per pixel, the
        /// samples in each pixel are unioned, with their times, into one range. When zoomed in
        /// further, each sample becomes its own graph sample at its pixel.
        /// </summary>
        internal override void GetGraphData(IAxis xAxis, double additionalXAxisOffset, AbortFlag asyncAbort,
            ref List<GraphSampleProb> data_samples)
        {
            var pixelCount = xAxis.Length;
            // The caller's list is reused, cleared and grown to one entry per pixel.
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

            long pointsCnt = FullPointsCnt;
            if (pointsCnt == 0)
                return;                        

            double pixelShift = xAxis.GetPixelWeight(0);
            // Only uniform axes are drawn.
            if (pixelShift != xAxis.GetPixelWeight(xAxis.Length))
                return;

            int startPixel = 0;
            int endPixel = xAxis.Length - 1; 
            if (endPixel < startPixel)
                return;

            // Raw samples sit at their own time, without the half-step shift used by the indexers.
            double firstPointTime = _startTime + additionalXAxisOffset;
            double startPixelTime = xAxis.ScreenToValue(0);
            double pixelWidthInternalPoints = pixelShift / _dT;
            double internalPointWidthInPixels = _dT / pixelShift;
            if (startPixelTime < firstPointTime)
            {
                startPixel = (int)Math.Floor((firstPointTime - startPixelTime) / pixelShift);
                startPixelTime += startPixel * pixelShift;
            }

            // отрисовка происходит следующим образом:
            // берется ОДНА логическая точка по смещению относительно начала хранилища и смотрится
            // к какой из точек на графике эта точка относится

            double firstPixelInternalPointStart = (startPixelTime - firstPointTime) / _dT;
            
            if (pixelWidthInternalPoints >= 1)
            {
                // ищем первую и последнюю точки '(и их смещения в пикселях), которые нужно нарисовать
                // при отображении на график 

                long firstPointToTake = (long)Math.Ceiling(firstPixelInternalPointStart);
                if (firstPointToTake < 0)
                    firstPointToTake = 0;
                if (firstPointToTake >= FullPointsCnt)
                    return;

                double curPixelPointStart = (firstPointTime + firstPointToTake * _dT - startPixelTime) / pixelShift; // pixels
                var smpl = _storage.GetPointIterator(firstPointToTake);                            
                var curSample = DataSampleFixProb.Discontinuity;

                for (int i = startPixel; i <= endPixel; i++)
                {
                    if (smpl.GetCurPoint(ref curSample) == false)
                        break;

                    // The range starts from the pixel's first sample and its time.
                    var rangeSample = new DataRangeFixProb(firstPointTime + smpl.CurIndex * _dT, curSample);

                    // Grouping matches the indexer: with 2.5 samples per pixel and offset 0.2, 3
                    // samples are taken and the next offset is 0.4.
                    int pixelSampleTo = 1 + (int)Math.Floor((1 - curPixelPointStart) * pixelWidthInternalPoints);
                    if (pixelSampleTo + firstPointToTake > pointsCnt)
                        pixelSampleTo = (int)(pointsCnt - firstPointToTake);                    

                    for (int j = 1; j < pixelSampleTo; j++)
                    {
                        if (smpl.GetNextPoint(ref curSample) == false)
                            break;

                        rangeSample.Union(firstPointTime + smpl.CurIndex * _dT, ref curSample);
                    }

                    firstPointToTake += pixelSampleTo;
                    curPixelPointStart += pixelSampleTo * internalPointWidthInPixels - 1;
                                        
                    // The flag marks pixels that merged more than one sample.
                    data_samples.Add(rangeSample.CreateGraphSampleProb(i, (rangeSample.Cnt > 1)));

                    if (!smpl.MoveNext())
                        break;
                }
            }
            else
            {
                // Floor picks the sample at or before the left edge, so its pixel can lie left of
                // startPixel.
                long firstPointToTake = (long)Math.Floor(firstPixelInternalPointStart);
                if (firstPointToTake < 0)
                    firstPointToTake = 0;
                if (firstPointToTake >= pointsCnt)
                    return;

                // Pixel position of that sample, stepped by internalPointWidthInPixels per sample;
                // dT 4 with a pixel width of 1 gives positions 0, 4 and 8.
                double curPixelF = (firstPointTime + firstPointToTake * _dT - startPixelTime) / pixelShift + startPixel; // pixels
                var smpl = _storage.GetPointIterator(firstPointToTake);
                var curSample = DataSampleFixProb.Discontinuity;
                
                while (true)
                {
                    if (smpl.GetCurPoint( ref curSample) == false)
                        break;

                    data_samples.Add(
                        new GraphSampleProb((int)Math.Floor(curPixelF), firstPointTime + smpl.CurIndex * _dT,
                            ref curSample, false));

                    // Stops after the first sample at or beyond the last pixel, which is still
                    // added.
                    if (curPixelF >= endPixel)
                        break;
                    if (!smpl.MoveNext())
                        break;

                    curPixelF += internalPointWidthInPixels;
                }
            }
        }

        /// <summary>
        /// Uses the same min and max scan as the indexer, reading ValueMin and ValueMax.
        /// </summary>
        internal override void GetDataRange(out float minValue, out float maxValue)
        {
            if (ThisIndexerPointsCnt == 0)
            {
                minValue = float.NaN;
                maxValue = float.NaN;
                return;
            }

            FileMapperStorage_DataSampleFixProb.PointerInFile iterator = _storage.GetPointIterator(0);
            DataSampleFixProb curPoint = DataSampleFixProb.Discontinuity;
            iterator.GetCurPoint(ref curPoint);
            minValue = curPoint.ValueMin;
            maxValue = curPoint.ValueMax;

            while ((float.IsNaN(minValue) || float.IsNaN(maxValue)) && iterator.GetNextPoint(ref curPoint))
            {
                minValue = curPoint.ValueMin;
                maxValue = curPoint.ValueMax;
            }

            while (iterator.GetNextPoint(ref curPoint))
            {
                if (minValue > curPoint.ValueMin)
                    minValue = curPoint.ValueMin;

                if (maxValue < curPoint.ValueMax)
                    maxValue = curPoint.ValueMax;
            }
        }
    }
}
