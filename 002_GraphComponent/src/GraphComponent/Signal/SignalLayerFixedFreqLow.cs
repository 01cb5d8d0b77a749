/*
 * SignalLayerFixedFreqLow holds the raw points of a fixed-rate signal. Values live in a
 * FileMapperStorage_DataSampleFix, and each point's time is computed as the start time plus its
 * index times dT rather than stored. The constructor picks memory or file storage from LoadReason.
 * AddSamples appends packets; once 20000 points are reached it creates a coarser
 * SignalLayerFixedFreqProbValIndexer, appends it to the shared Indexers list and feeds it every
 * point, and from then on forwards each packet to Indexers[1]. Readers rely on index arithmetic
 * over the same start time and step: FindPointIndexByTime, GetTableData, GetDataRange, and
 * GetGraphData, which either folds several points into one screen pixel or places each point at
 * its own pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace GraphComponent.Signal
{
    /// <summary>
    /// Слой однотипных точек графика в режиме фиксированной частоты. В этом слое гарантированно фиксированная частота точек.
    /// </summary>
    public class SignalLayerFixedFreqLow : SignalLayerFixedFreq
    {
        readonly
        FileMapperStorage_DataSampleFix _storage;

        protected override FileMapperStorage _Storage
        {
            get { return _storage; }
        }


        /// <summary>
        /// Вызывается из конструктора sLayer
        /// </summary>
        internal SignalLayerFixedFreqLow(string FileNameMask, LoadReason reason, bool upperLayerUsesProbRanges, int pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, 0, pointsCntBeforeFirstStore, errReger) 
        {
            // Memory-based layers skip file naming and the error registrator. Other reasons insert
            // ThisIndexerIndex in front of the {0} placeholder, so a mask sig_{0}.dat becomes
            // sig_, then that index, then {0}.dat.
            if ( reason == LoadReason.CreateMemoryBased )
            { _storage = FileMapperStorage_DataSampleFix.CreateNewMemoryStorage(); }
            else
            {
                // Добавляем к имени файла признак индексатора низкого уровня
                string fileMaskThis = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");

                SignalType signalType = SignalType.FixedFreq | SignalType.SingleValues;
                // The ProbabilityRanges flag is added to the storage's signal type only when the
                // upper layer uses probability ranges.
                if (upperLayerUsesProbRanges)
                { signalType |= SignalType.ProbabilityRanges; }

                if ( reason == LoadReason.CreateNew )
                {
                    Exception e;
                    // Creation errors come back through e and are reported to errReger when one
                    // was given; the returned storage is kept either way.
                    _storage = FileMapperStorage_DataSampleFix.CreateNewFileMappingStorage(fileMaskThis, signalType, pointsCntBeforeFirstStore, out e);
                    if (e != null && errReger != null)
                        errReger.RaiseFileAccessError(this, e);
                }
                else if (reason == LoadReason.OpenWrite)
                {
                    _storage = FileMapperStorage_DataSampleFix.OpenMappingStorage(fileMaskThis, true, signalType, pointsCntBeforeFirstStore);
                }
                else if (reason == LoadReason.OpenRead)
                {
                    // Opening read-only passes 0 for the points-before-first-store count.
                    _storage = FileMapperStorage_DataSampleFix.OpenMappingStorage(fileMaskThis, false, signalType, 0);
                }

            }
            // Header requests and file errors from the storage are routed to this layer's
            // handlers.
            _storage.OnNeedAdditionalInfoForHeader += _storage_OnNeedAdditionalInfoForHeader;
            _storage.OnFileAccessError += _storage_OnFileAccessError;


        }


        public override long FullPointsCnt 
        {
            get { return ThisIndexerPointsCnt; }
        }



        /// <summary>
        /// Random access by index; a null from the storage becomes a FileLoadException.
        /// </summary>
        internal DataSampleFix GetSample(long index)
        {
            byte[] bytes = _storage.GetPoint(index);
            if (bytes == null)
            { throw new FileLoadException(); }

            return new DataSampleFix(bytes);
        }

        /// <summary>
        /// Counts the levels needed when each coarser level holds one entry per 20 below it,
        /// rounded up, and a level is added while the count is at least 20000. For example, 500000
        /// points give 25000, then 1250, so 3 levels.
        /// </summary>
        public override int GetNeededIndexersCnt()
        { 
            int needed = 1;
            long pntCnt = ThisIndexerPointsCnt;
            while (pntCnt >= 20000L)
            {
                pntCnt = pntCnt / 20L + ((pntCnt % 20L) > 0 ? 1u : 0);
                needed++;
            }

            return needed;
        }




        internal override bool AddSamples(DataPacketFixedFreq samples, List<SignalLayerFixedFreq> Indexers)
        {
            // Only DataPacket_DataSampleFix packets are accepted; any other packet type returns
            // false without touching storage.
            DataPacket_DataSampleFix samps = samples as DataPacket_DataSampleFix;

            if (samps == null)
            { return false; }

            if (samps.PointsCnt == 0) // иначе обращение к элементам ниже будет иметь место
            { return true; }



            // Start time and step are taken from the first non-empty packet only; later packets'
            // StartTime and dT are not read here.
            if (FullPointsCnt == 0)
            { 
                // Это первый добавляемый пакет точек
                _startTime = samps.StartTime;
                _dT = samps.dT;
            }

            bool add_res = _storage.AddPoints(samps._data);

            // Once a coarser level exists, it receives every later packet directly; the 20000
            // check below only runs while this is the only level.
            if (Indexers.Count > 1)
            { 
                // Продолжаем добавлять в следующий индексатор
                add_res &= Indexers[1].AddSamples(samples, Indexers);
                return add_res;
            }
            else if (_storage.PointsCnt < 20000L)
            { return add_res; }
            else
            {
                // Упаковываем точки
                List<DataSampleFix> sampFix = new List<DataSampleFix>((int)_storage.PointsCnt);
                // Points stored before this packet. With 19000 already stored and a 3000-point
                // packet, the total of 22000 crosses the limit and indices 0 to 18999 are re-read
                // from storage.
                int startingPntIndex = (int)_storage.PointsCnt - samples.PointsCnt;
                
                
                if (startingPntIndex > 0)
                { 
                    // Не все точки в файле относятся к этому пакету, добавим и из файла

                    FileMapperCache.Inst.LockPageUnload();
                    // Page unloading stays blocked while the iterator walks the file, and the
                    // finally block releases it even if a read throws.
                    try
                    {
                        var file_it = _storage.GetPointIterator(0);

                        byte[] bytes;
                        if (!file_it.GetCurPoint(out bytes))
                        { throw new FileLoadException(); }

                        sampFix.Add(new DataSampleFix(bytes,0));

                        for (int i = 1; i < startingPntIndex; i++)
                        {
                            if (!file_it.GetNextPoint(out bytes))
                            { throw new FileLoadException(); }

                            sampFix.Add(new DataSampleFix(bytes));    
                        }
                    }
                    finally
                    { FileMapperCache.Inst.UnlockPageUnload(); }
                }

                // Добавим точки из пакета
                DataPacket_DataSampleFix pkt = new DataPacket_DataSampleFix(_startTime, _dT, 0, sampFix);

                // Помещаем в следующий индексатор 
                SignalLayerFixedFreqProbValIndexer nextIndexer = _CreateNextIndexer();
                Indexers.Add(nextIndexer);

                // Earlier points go in first, then the current packet, so the new level sees the
                // whole series in time order.
                add_res &= nextIndexer.AddSamples(pkt, Indexers);
                add_res &= nextIndexer.AddSamples(samps, Indexers);
                return add_res;
            }
            
        }

        /// <summary>
        /// Создает индексатор следующего уровня
        /// </summary>
        protected virtual SignalLayerFixedFreqProbValIndexer _CreateNextIndexer()
        {
            // A layer whose storage is in ReadAndWrite mode gets a memory-based next level.
            // Otherwise the next level gets its own new file, with the store threshold divided by
            // 20, as the point count is.
            if ( _storage.CurMode == FileMapperStorage.StorageModeEx.ReadAndWrite )
            {
                return new SignalLayerFixedFreqProbValIndexer("",this, LoadReason.CreateMemoryBased, false, 0, _fileAccessErrRegistrator);
            }
            else
            {
                return new SignalLayerFixedFreqProbValIndexer(FileNameMask,this, LoadReason.CreateNew, false, _PointsCntBeforeFirstStore / 20, _fileAccessErrRegistrator);
            }
        }


        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            // Empty storage maps any time to the left border.
            if (_storage.PointsCnt == 0)
            { return nLeftBorder; }


            // Rounds up to the first point at or after time. Start 10, dT 0.5 and time 11.2 give
            // 2.4, so index 3 (time 11.5); the result is then clamped to the given borders.
            double index_ = Math.Ceiling((time - _startTime)/_dT);

            if ( index_ < nLeftBorder )
            { return nLeftBorder; }
            else if ( index_ >= nRightBorder )
            { return nRightBorder; }
            else
            { return (long)index_; }
        }

        /// <summary>
        /// Метод, вызываемый при построении таблицы значений.
        /// </summary>
        internal bool GetTableData(long fromIndex, int count, double xAxisAdditionalOffset, ref DataSample[] data)
        {
            // A fromIndex equal to the count, below 0 or beyond it all yield an empty array and
            // true.
            if (fromIndex == ThisIndexerPointsCnt)
            {
                // фиксированное условие. Считаем это за успешный вызов над пустым диапазоном.
                Array.Resize(ref data, 0);
                return true;
            }
            else if (fromIndex < 0 || fromIndex > (long)ThisIndexerPointsCnt)
            {
                Array.Resize(ref data, 0);
                return true;
            }
            else
            {
                // Clamps the request to the points available: 100 points, fromIndex 95 and count
                // 10 give 5 rows.
                if (fromIndex + count > ThisIndexerPointsCnt)
                { count = (int)(ThisIndexerPointsCnt - fromIndex); }

                // если нужно удалим лишние элементы массива или добавим (на будущее, для экономии выделения/освобождения памяти)
                Array.Resize(ref data, count);

                var f_iter = _storage.GetPointIterator(fromIndex);
                DataSampleFix smp_f = DataSampleFix.Discontinuity;

                double start = _startTime + xAxisAdditionalOffset; // время первой точки с учетом смещения
                for (int i = 0; i < count; i++)
                {
                    f_iter.GetCurPoint(ref smp_f);
                    // Times are rebuilt from the index: start 10, offset 2, dT 0.5 and point index
                    // 5 give 14.5.
                    data[i].Time = start + (fromIndex + i) * _dT;
                    data[i].Value = smp_f.Value;

                    if (!f_iter.MoveNext())
                    { break; }
                }

                return true;
            }
        }






        public override bool Store(bool setReadonly)
        {
            // Returns false when no storage was created.
            if (_storage == null)
            { return false; }

            return _storage.StoreFile(setReadonly);
        }

        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            // Memory, FixedFreq and SingleValues are always added to the caller's type, and the
            // file name gets the same index marker as in the constructor.
            type |= SignalType.Memory | SignalType.FixedFreq | SignalType.SingleValues;

            // Добавляем к имени файла признак индексатора низкого уровня
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");

            return _storage.ExportToFile(fileNameMask, type);
        }


        internal override void GetGraphData(Axis xAxis, double additionalXAxisOffset, AbortFlag asyncAbort, ref List<GraphSampleProb> data_samples)
        {
            // Выполняем только в случае полного соответствия, иначе дополни данные из слоя верхнего уровня
            int pointsRequestedForCurrAreaCnt = xAxis.Length;
            // A list passed in by the caller is reused: it is cleared and grown to one slot per
            // pixel.
            if (null == data_samples)
            { data_samples = new List<GraphSampleProb>(pointsRequestedForCurrAreaCnt); }
            else
            { 
                data_samples.Clear();
                if (data_samples.Capacity < pointsRequestedForCurrAreaCnt)
                { data_samples.Capacity = pointsRequestedForCurrAreaCnt; }
            }


            if (_Storage.CurMode == FileMapperStorage.StorageModeEx.Failed)
            { return; }

            long fullCnt = FullPointsCnt;
            if (fullCnt == 0)
            { return; }

            
            // Данные точки отстоят друг от друга на frequency секунд
            double pixWDouble = xAxis.GetPixelWeight(0);

            if (pixWDouble != xAxis.GetPixelWeight(xAxis.Length))
            { return; } // для этой оси не был проведен полный анализ размеров шкалы.

            // Начальная и конечная точки заполняемого массива
            int appendIndex = 0;
            int lastIndex = xAxis.Length - 1;

            if (lastIndex < appendIndex)
            { return; }

            double startTimeCorrec = _startTime + additionalXAxisOffset;
            double scrStart = xAxis.ScreenToValue(0);

            // pixWDouble is the time width of one pixel and _dT the time between points, so
            // curPixWDouble is points per pixel and curTimeWDouble is pixels per point.
            double curPixWDouble = pixWDouble / _dT;
            double curTimeWDouble = _dT / pixWDouble;

            // When the screen starts before the data, skip whole pixels up to the first one that
            // reaches the data start, and move scrStart along with them.
            if (scrStart < startTimeCorrec)
            {
                appendIndex = (int)(Math.Floor((startTimeCorrec - scrStart) / pixWDouble));
                scrStart += appendIndex * pixWDouble;
            }

            // Т.к. пикселы - целые, то лишь первый из них он может не проходиться нацело границей вычисляемого диапазона точек.
            double pixFromincompleteWCoef = (scrStart - startTimeCorrec) / _dT; // Если он = 0, все идеально. 

            if ( curPixWDouble >=  1)
            { // интервал пикселов больше интервала времени. Берем несколько точек на пиксел и вычисляем
                long indexFirst = (long)Math.Ceiling(pixFromincompleteWCoef);  // Если было доп. вычислительное смещение scrStart, то его можно не вычислять здесь.
                if (indexFirst < 0) { indexFirst = 0; }
                if (indexFirst >= fullCnt) { return; }
                
                // Для первой точки сдвинем границы срезов до целого количества значений
                double pixFromincomplete = ((startTimeCorrec + indexFirst * _dT) - scrStart) / (pixWDouble); //если = 0, идеально ложимся в границы пиксела графика. 


                FileMapperStorage_DataSampleFix.PointerInFile cur_iter = _storage.GetPointIterator(indexFirst);
                    
                DataSampleFix cFix = DataSampleFix.Discontinuity; 

                // Цикл по "пикселам"
                for (long i = appendIndex; i <= lastIndex; i++)
                {
                    if (!cur_iter.GetCurPoint(ref cFix))
                    { break; }

                    DataRangeFixProb range = new DataRangeFixProb(startTimeCorrec + cur_iter.CurIndex * _dT, cFix);

                    // This pixel takes its remaining width times points per pixel, rounded down; a
                    // negative pixFromincomplete carries credit from the previous pixel. With 2.7
                    // points per pixel starting at 0, the first pixel takes 2 points and carries
                    // -0.26, the next takes floor(1.26 * 2.7) = 3, and the totals track 2.7 per
                    // pixel.
                    long toCollect = (long)(Math.Floor( (1 - pixFromincomplete) * curPixWDouble)); 

                    // Never collect past the last stored point.
                    if (toCollect + indexFirst > fullCnt)
                    { toCollect = fullCnt - indexFirst; }

                    for (long j = 1; j < toCollect; j++)
                    {
                        if (!cur_iter.GetNextPoint(ref cFix))
                        { break; }
                        range.Union(startTimeCorrec + cur_iter.CurIndex * _dT, ref cFix);
                    }

                    indexFirst += toCollect;

                    pixFromincomplete += toCollect * curTimeWDouble - 1; // первый - со сдвигом, остальные - ровно на 1 неполный пиксел меньше...


                    // The second argument is true only when more than one point was folded into
                    // this pixel.
                    data_samples.Add(range.CreateGraphSampleProb((int)i, range.Cnt > 1));

                    // Moves onto the first point of the next pixel, since the inner loop left the
                    // iterator on the last point it collected.
                    if (!cur_iter.MoveNext())
                    { break; }
                }
            }
            else
            { // point interval is greater than the pixel interval, so each point is placed at its own pixel
   
                // Floor, so the point at or just before the screen start is emitted too; when the
                // screen starts inside the data, its pixel position is negative.
                long indexFirstAbs = (long)Math.Floor(pixFromincompleteWCoef);
                if (indexFirstAbs < 0) { indexFirstAbs = 0; }
                if (indexFirstAbs >= fullCnt) { return; }

                // Fractional pixel position of that point, counted from the left edge; each later
                // point adds curTimeWDouble.
                double pixNext = (startTimeCorrec + indexFirstAbs * _dT - scrStart) / (pixWDouble) + appendIndex;

                FileMapperStorage_DataSampleFix.PointerInFile cur_iter = _storage.GetPointIterator(indexFirstAbs);

                DataSampleFix cFix = new DataSampleFix(); ;

                while (true)
                {
                    if (!cur_iter.GetCurPoint(ref cFix))
                    { break; }

                    data_samples.Add(new GraphSampleProb((int)Math.Floor(pixNext), new PointD(startTimeCorrec + cur_iter.CurIndex * _dT, cFix.Value)));


                    // Stops once a point has reached the last pixel or the storage runs out, so
                    // the first point at or beyond lastIndex is still added.
                    if ((pixNext >= lastIndex) || (!cur_iter.MoveNext()))
                    { break; }

                    pixNext += curTimeWDouble;
                }

            }
            
        }


        internal override void GetDataRange(out float minValue, out float maxValue)
        {
            // Scans every stored point once; empty storage gives NaN for both bounds.
            if (ThisIndexerPointsCnt == 0)
            {
                minValue = Single.NaN;
                maxValue = Single.NaN;
                return;
            }

            var pIter = _storage.GetPointIterator(0);
            DataSampleFix smp = new DataSampleFix();
            pIter.GetCurPoint(ref smp);
            // Leading NaN points are skipped by the loop below; if every point is NaN, both
            // results stay NaN.
            minValue = maxValue = smp.Value;

            // Пропускаем начальные разрывы
            while (Single.IsNaN(minValue) && pIter.GetNextPoint(ref smp))
            {
                minValue = maxValue = smp.Value;
            }

            while (pIter.GetNextPoint(ref smp))
            {
                // Comparisons with NaN are false, so gaps after the first valid point are ignored;
                // the else branch relies on minValue <= maxValue.
                if (minValue > smp.Value)
                { minValue = smp.Value; }
                else
                {
                    if (maxValue < smp.Value)
                    { maxValue = smp.Value; }
                }
            }
        }

    }

}
