/*
 * Stores the raw, uncompressed layer of a fixed-frequency signal: one value per point, with each
 * point's time computed as the start time plus the index times the step. New packets are appended
 * to its storage and passed on to the next, coarser layer in the shared indexers list. When no
 * such layer exists and the storage reaches 20,000 points, one is created and filled from the
 * points already stored. Readers use this layer to fill tables of time/value pairs, to find a
 * point index for a time and to find the overall value range. It also builds graph samples, either
 * by folding several points into one pixel or by placing each point at its own pixel position.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Libraries.Signals
{
    public class SignalLayerFixedFreqLow : SignalLayerFixedFreq
    {
        /// <summary>
        /// Backing store for the points, memory-based or file-mapped depending on the load reason
        /// given to the constructor.
        /// </summary>
        private readonly FileMapperStorage_DataSampleFix _storage;

        public override FileMapperStorage Storage { get { return _storage; } }

        /// <summary>
        /// Picks how the storage is obtained from reason. For file storage this layer's index is
        /// put in front of the mask placeholder, so index 0 turns "sig{0}" into "sig0{0}".
        /// pointsCntWasAutoRestored is true only when opening an existing file reported a nonzero
        /// restored point count; creating storage never sets it.
        /// </summary>
        internal SignalLayerFixedFreqLow(string FileNameMask, LoadReason reason, bool upperLayerUsesProbRanges, long pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger)
        {
            long resultFilePointsCnt = 0;

            if (reason == LoadReason.CreateMemoryBased)
                _storage = FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.CreateNewMemoryStorage();
            else
            {
                string fileMask = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
                SignalType type = SignalType.FixedFreq | SignalType.SingleValues;
                // The file type records whether the layer above keeps probability ranges.
                if (upperLayerUsesProbRanges)
                    type |= SignalType.ProbabilityRanges;

                if (reason == LoadReason.CreateNew)
                {
                    Exception createErr;
                    _storage = FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.CreateNewFileMappingStorage(fileMask, type, pointsCntBeforeFirstStore, out createErr);
                    // Only a create failure is reported here, and only when a registrator was
                    // given.
                    if ((createErr != null) && (errReger != null))
                        errReger.RaiseFileAccessError(this, createErr);
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.OpenMappingStorage(fileMask, true, type, pointsCntBeforeFirstStore, out resultFilePointsCnt);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.OpenMappingStorage(fileMask, false, type, 0, out resultFilePointsCnt);
            }
            pointsCntWasAutoRestored = resultFilePointsCnt != 0;

            _storage.OnNeedAdditionalInfoForHeader += _storage_OnNeedAdditionalInfoForHeader;
            _storage.OnFileAccessError += _storage_OnFileAccessError;
        }

        /// <summary>Number of points collected in FULL signal.</summary>
        public override long FullPointsCnt { get { return ThisIndexerPointsCnt; } }

        /// <summary>Compression of last point in FULL signal data.</summary>
        public override int LastPointCompression { get { return 1; } }
        /// <summary>
        /// This method implements only non controlled points access (without async access synchronize)
        /// </summary>
        internal DataSampleFix GetSample(long index, bool assumeOptimizedLockCall)
        {
            // True selects GetPointInternal and false selects GetPoint; either way a null result
            // is turned into FileLoadException.
            byte[] pointData = assumeOptimizedLockCall ? _storage.GetPointInternal(index) : _storage.GetPoint(index);
            if (pointData == null)
                throw new FileLoadException();

            return new DataSampleFix(pointData);
        }

        /// <summary>
        /// Counts this layer plus each coarser layer needed, dividing the count by 20 with rounding
        /// up until it drops below 20,000. Example: 1,000,000 points give 50,000 (2 layers), then
        /// 2,500 (3 layers), so the result is 3.
        /// </summary>
        public override int GetNeededIndexersCnt()
        {
            int indexersCnt = 1;
            long layerPointsCnt = ThisIndexerPointsCnt;
            while (layerPointsCnt >= 20 * 1000)
            {
                layerPointsCnt = layerPointsCnt / 20 + (layerPointsCnt % 20 > 0 ? 1 : 0);
                indexersCnt++;
            }
            return indexersCnt;
        }

        /// <summary>
        /// Appends a packet and passes it up. A packet of another type returns false, and an empty
        /// one returns true without touching storage.
        /// </summary>
        internal override bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> indexers)
        {
            DataPacket_DataSampleFix points = samples as DataPacket_DataSampleFix;
            if (points == null)
                return false;

            if (points.PointsCnt == 0)
                return true;

            // Start time and step come only from the first non-empty packet and later packets do
            // not change them; every point time in this class is derived from these two values.
            if (FullPointsCnt == 0) // Если сигнал еще пуст и это первое добавление точек - запомним время первой точки сигнала и dT
            {
                _startTime = points.StartTime;
                _dT = points.dT;
            }

            bool result = _storage.AddPoints(points._data);

            // In in-place restore mode the points go only into this layer, and upper layers are
            // not updated here.
            if (_storage.InplaceRestoreModeActivated)
                return result;

            // An existing next layer gets the same packet. Otherwise, reaching 20,000 points
            // creates that layer, with -1 selecting the default first-store count in
            // _CreateNextIndexer. Results are combined, so any failing layer makes the call return
            // false.
            if (indexers.Count > 1)
                result &= indexers[1].AddSamples(samples, indexers);
            else if (_storage.PointsCnt >= 20 * 1000)
                result &= _CreateAndFillNextLevelIndexer(points, indexers, -1);

            return result;
        }

        /// <summary>
        /// Copies pointsCnt stored points, starting at fromPoint, to the layer at the next index,
        /// in packets of at most one million points. Example: 2,500,000 points go as packets of
        /// 1,000,000, 1,000,000 and 500,000 starting at fromPoint, fromPoint + 1,000,000 and
        /// fromPoint + 2,000,000. A failed read throws FileLoadException.
        /// </summary>
        protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFixedFreq> indexers)
        {
            ///////////////////////////
            const long addPointsPacketSize = 1000 * 1000;   // Не более миллиона точек
            ///////////////////////////
            List<DataSampleFix> points = new List<DataSampleFix>((int)Math.Min(addPointsPacketSize, _storage.PointsCnt));
            bool result = true;
            FileMapperStorage.PointerInFile pointIter = null;
            // The next layer must already be in indexers at the index after this one.
            SignalLayerFixedFreq addTo = indexers[ThisIndexerIndex + 1];
            // The list is cleared at the start of each packet, so each packet holds only its own
            // points, matching the packet start index.
            for (long cnt = 0; cnt < pointsCnt; cnt += addPointsPacketSize)
            {
                // Page unloading stays locked while a packet is read and handed on, and the
                // finally block unlocks it even when a read throws.
                FileMapperCache.Inst.LockPageUnload();
                try
                {
                    // Читаем точки для добавления
                    int pktSize = (int)Math.Min(pointsCnt - cnt, addPointsPacketSize);
                    points.Clear();
                    bool firstPacket = pointIter == null;
                    if (firstPacket)
                        pointIter = _storage.GetPointIterator(fromPoint);
                    byte[] data;
                    if ((firstPacket ? pointIter.GetCurPoint(out data) : pointIter.GetNextPoint(out data)) == false)
                        throw new FileLoadException();
                    // The first packet starts at the current position and later packets advance
                    // past the previous packet's last point, so packet borders are neither skipped
                    // nor read twice.
                    points.Add(new DataSampleFix(data, 0));
                    for (int j = 1; j < pktSize; j++)
                    {
                        if (pointIter.GetNextPoint(out data) == false)
                            throw new FileLoadException();
                        points.Add(new DataSampleFix(data));
                    }

                    // The packet start index is fromPoint + cnt, so the next layer receives each
                    // point with its original index, together with the shared start time and step.
                    DataPacket_DataSampleFix pk = new DataPacket_DataSampleFix(_startTime, _dT, fromPoint + cnt, points);

                    result &= addTo.AddSamples(pk, indexers);
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the next layer and brings it up to date. The points of lastAddedPacket are
        /// already in this storage, so only the points before them are copied from storage, and the
        /// packet itself is added afterwards to keep index order. Example: 20,500 stored points
        /// after a 600-point packet mean 19,900 points are copied, then the 600 are added.
        /// </summary>
        internal override bool _CreateAndFillNextLevelIndexer(DataPacketFixedFreq lastAddedPacket, List<SignalLayerFixedFreq> indexers, long pointsBeforeFirstStore)
        {
            bool result = true;
            long pointsToCopy = _storage.PointsCnt;
            if (lastAddedPacket != null)
                pointsToCopy -= lastAddedPacket.PointsCnt;

            // Создадим индексер
            SignalLayerFixedFreq newIndexer = _CreateNextIndexer(pointsBeforeFirstStore);
            // The new layer is added before copying, because _AddPointsFromThisLayerToNextLayer
            // finds its target through indexers.
            indexers.Add(newIndexer);
            // The new layer inherits in-place restore mode, so it too skips passing points further
            // up.
            if (this.Storage.InplaceRestoreModeActivated)
                newIndexer.Storage.InplaceRestoreModeActivated = true;

            // Добавим в него все точки из данного
            result &= _AddPointsFromThisLayerToNextLayer(0, pointsToCopy, indexers);

            // Добавим в него последний пакет точек - он образовался при переполнении данного индексера
            if ((lastAddedPacket != null) && (lastAddedPacket.PointsCnt > 0))
                result &= newIndexer.AddSamples(lastAddedPacket, indexers);
            return result;
        }

        internal override void RestoreAuto_Prepare(long removePointsAfterIndexe)
        {
            // This layer has no such preparation step, so calling it always throws.
            throw new Exception("This method could be called only for indexers of upper level");
        }

        /// <summary>
        /// A negative override falls back to this layer's first-store count divided by 20; for
        /// example 100,000 gives 5,000. The next layer is memory-based when this storage is, with
        /// an empty mask and a first-store count of 0; otherwise a new file is created from the
        /// same mask.
        /// </summary>
        protected virtual SignalLayerFixedFreqProbValIndexer _CreateNextIndexer(long pointsCountBeforeFirstStoreOverride)
        {
            if (pointsCountBeforeFirstStoreOverride < 0)
                pointsCountBeforeFirstStoreOverride = _PointsCntBeforeFirstStore / 20;
            bool pointsCntWasAutoRestored;
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
                return new SignalLayerFixedFreqProbValIndexer("", this, LoadReason.CreateMemoryBased, false, 0, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
            else
                return new SignalLayerFixedFreqProbValIndexer(FileNameMask, this, LoadReason.CreateNew, false, pointsCountBeforeFirstStoreOverride, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
        }

        /*¬нимание! метод ожидает что nLeftBorder точка удовлетвор¤ет запрошенному времени
        и что nRightBorder - точка не указывающа¤ в запрошенный интервал*/
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            // Computes the index directly from the fixed step: it takes the first point at or
            // after time, then clamps it to the borders. Example: start 10, step 0.5 and time 11.2
            // give 2.4, rounded up to 3. An empty storage returns nLeftBorder.
            if (_storage.PointsCnt == 0)
                return nLeftBorder;
            double pnt = Math.Ceiling((time - _startTime) / _dT);

            if (pnt < nLeftBorder)
                return nLeftBorder;

            // A result at or past nRightBorder is returned as nRightBorder itself.
            if (pnt >= nRightBorder)
                return nRightBorder;

            return (long)pnt;
        }

        /// <summary>
        /// Fills data with up to count points from fromIndex, with the array resized to the clipped
        /// count, and always returns true. Example: 100 points, fromIndex 95 and count 10 give 5
        /// entries.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, double xAxisAdditionalOffset, ref DataSample[] data)
        {
            if (fromIndex == ThisIndexerPointsCnt)
            {
                Array.Resize<DataSample>(ref data, 0);
                return true; // В конце таблицы допустим интервал запрошенного размера 0 точек
            }
            if ((fromIndex < 0) || (fromIndex > ThisIndexerPointsCnt))
            {
                Array.Resize<DataSample>(ref data, 0);
                return true; // Запрошены точки не относящиесЯ к этому сигналу
            }
            if (fromIndex + count > ThisIndexerPointsCnt)
                count = (int)(ThisIndexerPointsCnt - fromIndex);
            Array.Resize<DataSample>(ref data, count);
            FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.PointerInFile formmapper = _storage.GetPointIterator(fromIndex);
            DataSampleFix point = DataSampleFix.Discontinuity;
            // Times are rebuilt from the start time, shifted by xAxisAdditionalOffset, plus the
            // index times the step; they are not read from storage.
            double curTime = _startTime + xAxisAdditionalOffset;
            for (int i = 0; i < count; i++)
            {
                formmapper.GetCurPoint(ref point);
                data[i].Time = curTime + (fromIndex + i) * _dT;
                data[i].Value = point.Value;

                if (formmapper.MoveNext() == false)
                    break;
            }

            return true;
        }

        public override bool Store(bool setReadonly)
        {
            // Returns false when there is no storage, otherwise the storage's own result.
            if (_storage == null)
                return false;
            return _storage.StoreFile(setReadonly);
        }

        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            type |= SignalType.Memory | SignalType.FixedFreq | SignalType.SingleValues; // В любом случае данный слой содержит одиночные точки и регулярное время
            // The layer index goes in front of the placeholder, as in the constructor.
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }

        /// <summary>
        /// Rebuilds data_samples for the visible axis, reusing the list when one is given. Nothing
        /// is added if the storage failed, if the layer is empty, or if the pixel weight differs
        /// between the first and last pixel, because the point-to-pixel arithmetic below needs a
        /// constant weight.
        /// </summary>
        internal override void GetGraphData(IAxis xAxis, double additionalXAxisOffset, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples)
        {
            int xAxisLen = xAxis.Length;
            if (data_samples == null)
                data_samples = new List<GraphSampleProb>(xAxisLen);
            else
            {
                data_samples.Clear();
                if (data_samples.Capacity < xAxisLen)
                    data_samples.Capacity = xAxisLen; // #MEMORY_DIAGNOSTIC
            }

            FileMapperStorage.StorageModeEx mode = Storage.CurMode;
            if (mode == FileMapperStorage.StorageModeEx.Failed)
                return;

            long tablePointsCnt = FullPointsCnt;
            if (tablePointsCnt == 0) // ј если таблица пуста - и полотно пусто!
                return;

            double pixWeight = xAxis.GetPixelWeight(0);
            if (pixWeight != xAxis.GetPixelWeight(xAxis.Length))
                return;

            int screenPointsCounter = 0;
            int screenPointsConter_toPoint = xAxis.Length - 1;
            if (screenPointsConter_toPoint < screenPointsCounter)
                return;

            double startTime = _startTime + additionalXAxisOffset;
            double xAxisValue = xAxis.ScreenToValue(0);
            double xAxisValueBydT = pixWeight / _dT; // pointsCnt to point
            double dTByxAxisValue = _dT / pixWeight; // point to pointsCnt
            double dbPointIndexer; // “очные значени¤ не округл¤ем, поэтому возможно дробное значение точки

            // When the axis begins before the signal, whole pixels before the start are skipped.
            // Example: axis at 0, start 10 and pixel weight 3 skip floor(10/3) = 3 pixels and move
            // the axis value to 9.
            if (xAxisValue < startTime)
            {
                screenPointsCounter = (int)Math.Floor((startTime - xAxisValue) / pixWeight);
                xAxisValue = xAxisValue + screenPointsCounter * pixWeight;
            }

            // Fractional index of the point at the current pixel's left edge; with the example
            // above and a step of 1 this is -1.
            dbPointIndexer = (xAxisValue - startTime) / _dT;
            long pointsCounter;
            double screenCounter;
            // With at least one point per pixel, points are folded into one graph sample per
            // pixel; otherwise each point gets its own sample.
            if (xAxisValueBydT >= 1)
            {
                // Rounding up takes the first point at or after the pixel edge, and a negative
                // index is moved to 0.
                pointsCounter = (long)Math.Ceiling(dbPointIndexer);
                if (pointsCounter < 0)
                    pointsCounter = 0;
                if (pointsCounter >= tablePointsCnt)
                    return;

                // Offset of that point from the pixel edge, in pixels, used to count how many
                // points fall into each pixel.
                screenCounter = (startTime + pointsCounter * _dT - xAxisValue) / pixWeight;
                FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.PointerInFile formmapper = _storage.GetPointIterator(pointsCounter);
                DataSampleFix point = DataSampleFix.Discontinuity;
                for (int i = screenPointsCounter; i <= screenPointsConter_toPoint; i++)
                {
                    if (formmapper.GetCurPoint(ref point) == false)
                        break;
                    DataRangeFixProb range = new DataRangeFixProb(startTime + formmapper.CurIndex * _dT, point);

                    // Points in the current pixel: the first one plus those that fit into the rest
                    // of it. Example: step 1, pixel weight 4 (4 points per pixel) and offset 0.25
                    // give 1 + floor(0.75 * 4) = 4. The offset then becomes 0.25 + 4 * 0.25 - 1 =
                    // 0.25 for the next pixel. The count is cut at the table end.
                    long p_to_p_cnt = 1 + (long)Math.Floor((1 - screenCounter) * xAxisValueBydT);
                    if (p_to_p_cnt + pointsCounter > tablePointsCnt)
                        p_to_p_cnt = tablePointsCnt - pointsCounter;

                    for (long j = 1; j < p_to_p_cnt; j++)
                    {
                        if (formmapper.GetNextPoint(ref point) == false)
                            break; // ”кажитель следующей точки вышел за пределы файла?

                        range.Union(startTime + formmapper.CurIndex * _dT, ref point);
                    }

                    pointsCounter += p_to_p_cnt;
                    screenCounter += p_to_p_cnt * dTByxAxisValue - 1.0;

                    data_samples.Add(range.CreateGraphSampleProb(i, range.Cnt > 1));

                    // MoveNext steps from the last point of this pixel to the first point of the
                    // next one.
                    if (formmapper.MoveNext() == false)
                        break; // ”кажитель следующей точки вышел за пределы файла?
                }
            }
            else
            {
                // With fewer points than pixels, rounding down takes the point at or before the
                // pixel edge, which may lie left of the first drawn pixel.
                pointsCounter = (long)Math.Floor(dbPointIndexer);
                if (pointsCounter < 0)
                    pointsCounter = 0;
                if (pointsCounter >= tablePointsCnt)
                    return;

                // Screen position of that point in pixels, which may be fractional or negative;
                // each following point lies dTByxAxisValue pixels further on. Example: step 2 and
                // pixel weight 0.5 put points 4 pixels apart.
                double pnt = ((startTime + pointsCounter * _dT) - xAxisValue) / pixWeight + screenPointsCounter;  // #Double point to Screen
                FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.PointerInFile formmapper = _storage.GetPointIterator(pointsCounter);
                DataSampleFix point = DataSampleFix.Discontinuity;
                while (formmapper.GetCurPoint(ref point))
                {
                    data_samples.Add(new GraphSampleProb((int)Math.Floor(pnt), new PointD(startTime + formmapper.CurIndex * _dT, point.Value)));
                    // The check comes after the add, so the first point at or past the last pixel
                    // is still emitted.
                    if (pnt >= screenPointsConter_toPoint || formmapper.MoveNext() == false) // ≈сли пикселы закончились или точки зашли сейчас за пределы файла
                        break;

                    pnt += dTByxAxisValue;
                }
            }
        }

        /// <summary>
        /// Scans every point from index 0 and skips NaN values at the start; both bounds stay NaN
        /// when the layer is empty or every value is NaN.
        /// </summary>
        internal override void GetDataRange(out float minValue, out float maxValue)
        {
            if (ThisIndexerPointsCnt == 0)
            {
                minValue = float.NaN;
                maxValue = float.NaN;
                return;
            }
            // Ѕлагодар¤ особенностЯм профайлера .Net использование в данном случае полноформатного итератора файла работает быстрее чем итерирование по индексам
            FileMapperStorage<DataSampleFix, FileMapperStorage_DataSampleFix>.PointerInFile formmapper = _storage.GetPointIterator(0);
            DataSampleFix data = new DataSampleFix();
            formmapper.GetCurPoint(ref data);
            minValue = maxValue = data.Value;

            if (float.IsNaN(minValue))
            {
                while (formmapper.GetNextPoint(ref data))
                {
                    minValue = maxValue = data.Value;
                    if (float.IsNaN(minValue) == false)
                        break;
                }
            }

            // Later NaN values fail both comparisons and so leave the bounds unchanged.
            while (formmapper.GetNextPoint(ref data))
            {
                if (minValue > data.Value)
                    minValue = data.Value;
                else if (maxValue < data.Value)
                    maxValue = data.Value;
            }
        }
    }
}
