using System;
using System.Collections.Generic;

namespace Libraries.Signals
{
    public abstract class SignalLayerFreeTime : SignalLayer
    {
        protected SignalLayerFreeTime(string FileNameMask, int thisIndexerIndex, long pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger)
            : base(FileNameMask, thisIndexerIndex, pointsCntBeforeFirstStore, errReger)
        {
        }

        internal void RestoreIndexersRecursive(List<SignalLayerFreeTime> indexers)
        {
            // Points the next layer needs, rounded up and plus one. Example: 45 points here give
            // 2+1+1 = 4.
            long NeedPointsCnt = ThisIndexerPointsCnt / 20L + (ThisIndexerPointsCnt % 20L > 0 ? 1 : 0) + 1;
            if (indexers.Count > ThisIndexerIndex + 1) //Рестор автоматом на последнем уровне недопустим
            {
                SignalLayerFreeTime nextIndexer = indexers[ThisIndexerIndex + 1];
                // The last point of the next layer may be only partly filled. It is dropped and
                // rebuilt, so the search starts one point before the end.
                long indexFound = Math.Max(nextIndexer.ThisIndexerPointsCnt - 1, 0);
                // The next layer may claim more points than this layer can back, for instance
                // after file truncation. It is clamped to this layer's count divided by 20.
                if (indexFound > Storage.PointsCnt / 20L)
                {
                    indexFound = Storage.PointsCnt / 20L;//Теоретически - не должно происходить, но иногда обрезка файла и сброс кеша приводят именно в такому явлению сбоя
                }

                // First point of this layer folded into point indexFound of the next layer.
                // Example: index 3 starts at point 60.
                long lastPointFromIndexFound = indexFound * 20L;
                long needRestorePointsCnt = ThisIndexerPointsCnt - lastPointFromIndexFound;//Используется для рассчета только первой добавляемой точки
                // The next layer is trimmed before the missing points are sent, so no point gets
                // folded twice.
                nextIndexer.RestoreAuto_Prepare(indexFound);//Удаляем с последнего уровня - потом я иду в обратном порядке. не нужную хрень

                // With nothing to add, a call here could append an empty point.
                if (needRestorePointsCnt > 0)//Иначе может быть вставлена левая точка с нулевым размером
                    _AddPointsFromThisLayerToNextLayer(lastPointFromIndexFound, needRestorePointsCnt, indexers);//Добавляем только недостающие точки
                // The recursion goes all the way up, because the tail of any layer may have
                // changed.
                nextIndexer.RestoreIndexersRecursive(indexers);  //!!! Важно - конец файла всегда может меняться - поэтому необходимо ОБЯЗАТЕЛЬНО проверить ВСЕ точки    
            }
            else if (Storage.PointsCnt >= 20000)  //Пока файл не достигнет такого размера - нет ни одного индексера
            {
                _CreateAndFillNextLevelIndexer(null, indexers, NeedPointsCnt);
                indexers[ThisIndexerIndex + 1].RestoreIndexersRecursive(indexers);
            }
            // This is cleared only after the whole chain above is restored. Clearing it too early
            // would stop the base layer from being saved on rewrite.
            Storage.InplaceRestoreModeActivated = false; //Без этого - нулевой уровень не будет сохранен при перезаписи фаайла - потому что выключится проверка - и считается что там все в порядке 
        }

        internal virtual void ModifyLastSample(DataRange newLastSample, List<SignalLayerFreeTime> indexers) { }

        //!!! Отличие от -3 - здесь - возвращается дата диапазона индексера - не дочерних точек
        internal DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, out bool NoPointsFound)
        {
            long rightIndex;
            return CreateDataRange(ref x_left, ref x_right, Indexers, 0, out rightIndex, out NoPointsFound);
        }

        internal virtual void ModifyLastSample(DataRangeProb newLastSample, List<SignalLayerFreeTime> indexers) { }
        internal DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, out bool NoPointsFound)
        {
            long rightIndex;
            return CreateDataRangeProb(ref x_left, ref x_right, Indexers, 0, out rightIndex, out NoPointsFound);
        }

        internal abstract bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> indexers);
        protected abstract bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFreeTime> indexers);//fromPoint - это номер точки ИЗ ЭТОГО слоя, которую потребуется обновить в вышестоящих
        internal abstract bool _CreateAndFillNextLevelIndexer(DataPacketFreeTime lastAddedPacket, List<SignalLayerFreeTime> indexers, long pointsBeforeFirstStore);
        internal abstract void RestoreAuto_Prepare(long removePointsAfterIndex);

        /// <summary>
        /// Поиск точки в прямом языке - это не прямой поиск. В индексере поиск ведется по крайним точка точкам 20-точечного компрессированного интервала. Потом - вызывается этот метод для следующего нижележащего по вложенности 
        /// Которая попадает под это условие. Потому что прямая процедура - не даст гарантии попадания внутрь заданного интервала - потому 20 ближайших точек - дают гарантию попадания в наш интервал. И линейной проход по ним.
        /// Условие, что не попали данные в интервал - у НАС - J1 < j --- J2 < {J3}
        /// В прямом языке - j1 = J1 * 20 --- j2 * 20 & capacity (Last point in J2 сompressor is not have 20 points). It means [j1, j2] equals [J1, J2].capacity 
        /// </summary>
        internal abstract DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
            long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound);
        internal abstract DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers,
            long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound);

    }

    // Данные второго типа в создаваемых индексерах храняться сжато - каждый поинт - это отрезок времени, диапазона выборок за этот отрезок времени
    //Те же данные - только находяться не в памяти, а в файле
    public class SignalLayerIndexer : SignalLayerFreeTime
    {
        private readonly FileMapperStorage_DataRange _storage;
        public override FileMapperStorage Storage { get { return _storage; } }

        readonly SignalLayerFreeTime _prevLevelIndexer;
        /// <summary>
        /// Range is 0..19. A value of 0 means the last point is full or that no point exists yet.
        /// The next sample then starts a new point.
        /// </summary>
        int _lastPointCompress = 0;//Содержит кол-во точек вышестоящего индексера, которые агреггированны в текущую, последнюю, запись

        // Конструктор для нового дочернего (поверх данного) индексера
        internal SignalLayerIndexer(string FileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, long pointsCntBeforeFirstStore,
            IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored)
            : base(FileNameMask, previousIndexer.ThisIndexerIndex + 1, pointsCntBeforeFirstStore, errReger)
        {
            _prevLevelIndexer = previousIndexer;
            long realRestoredCnt = 0;

            if (reason == LoadReason.CreateMemoryBased)
            {
                _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.CreateNewMemoryStorage();
            }
            else
            {
                string actualFileName = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}"); //Это имя используется ТОЛЬКО при создании - поэтому ошибку создания можно обрабатывать здесь - ошибка будет только одна
                SignalType newSignalType = SignalType.FreeTime | SignalType.SingleValues | SignalType.UpperIndexer;
                if (reason == LoadReason.CreateNew)
                {
                    Exception ex;
                    _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.CreateNewFileMappingStorage(actualFileName, newSignalType,
                            pointsCntBeforeFirstStore, out ex);
                    if (ex != null && errReger != null)
                        errReger.RaiseFileAccessError(this, ex); ;
                }
                else if (reason == LoadReason.OpenWrite)
                    _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.OpenMappingStorage(actualFileName, true, newSignalType,
                        pointsCntBeforeFirstStore, out realRestoredCnt);
                else if (reason == LoadReason.OpenRead)
                    _storage = FileMapperStorage<DataRange, FileMapperStorage_DataRange>.OpenMappingStorage(actualFileName, false, newSignalType, 0, out realRestoredCnt);
            }

            pointsCntWasAutoRestored = realRestoredCnt != 0;
            //Этот алгоритм срабатывает только при крушении приложения - обычное закрытие устряняет небольшие расхождения
            if (reason == LoadReason.OpenRead || reason == LoadReason.OpenWrite)
            {
                // On reopen after a crash, the last point's fill is taken from the lower layer's
                // count modulo 20; a remainder of 0 means the last point is full, not empty.
                _lastPointCompress = (int)(previousIndexer.ThisIndexerPointsCnt % 20L);
                // Expected lower count from this layer's size: with 5 stored points and a fill of
                // 7, it is 4*20+7 = 87 lower points.
                long calcPointsCnt = Math.Max(0, ThisIndexerPointsCnt - 1) * 20L + _lastPointCompress;
                // A full last point holds 20 lower points, so a zero fill adds a whole 20.
                // Example: 5 stored points and fill 0 give 100.
                if (_lastPointCompress == 0 && previousIndexer.ThisIndexerPointsCnt > 0) calcPointsCnt += 20L;
                // A mismatch means the two files went out of step during a crash. The tail here is
                // cut back and left to be rebuilt from the lower layer.
                if (calcPointsCnt != previousIndexer.ThisIndexerPointsCnt)
                {
                    pointsCntWasAutoRestored = true;
                    _lastPointCompress = 0;
                    // 87 lower points give 4 complete points here. For 100 lower points the 5th
                    // point is also dropped, so it is rebuilt in full.
                    long newThisIndexerPointCntShouldBe = previousIndexer.ThisIndexerPointsCnt / 20L;
                    if (previousIndexer.ThisIndexerPointsCnt % 20L == 0)
                        newThisIndexerPointCntShouldBe = Math.Max(0, newThisIndexerPointCntShouldBe - 1);
                    if (ThisIndexerPointsCnt > newThisIndexerPointCntShouldBe)
                    {
                        // Restore mode must be switched on before trimming, so the shortened file
                        // is rewritten on store.
                        _storage.InplaceRestoreModeActivated = true;
                        _storage.RemoveLastPoints(ThisIndexerPointsCnt - newThisIndexerPointCntShouldBe);
                    }
                }
            }

            _storage.OnNeedAdditionalInfoForHeader += new FileMapperStorage.delegOnNeedAdditionalInfoForHeader(_storage_OnNeedAdditionalInfoForHeader);
            _storage.OnFileAccessError += new delegOnFileAccessError(_storage_OnFileAccessError);
        }

        public override int LastPointCompression
        {
            get
            {
                return _lastPointCompress;
            }
        }

        #region READ DATA

        public override long FullPointsCnt
        {
            get
            {
                return _prevLevelIndexer.FullPointsCnt;
            }
        }
        #endregion

        #region ADD DATA

        /// <summary>
        /// Прямое добавление в индексеры - пишет на один слой - а потом автоматически переходит на другой слой (проверяет есть ли? , если нет создает такой 
        ///  и переходит рекурсивно)
        /// </summary>
        internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> indexers)
        {
            //Обрабатываем ситуацию, когда не хватит для создания точки
            int addedPointsCnt = 0;//Кол-во типизированных записанных точек - важно для последующей обработки пакета
            // Incoming samples first fill up the partly filled last point, and only the remainder
            // goes into new points.
            if (_lastPointCompress > 0) //ModifyLast           
            {
                // Example: with a fill of 13, up to 7 samples top up the last point.
                addedPointsCnt = (int)(20 - _lastPointCompress);
                addedPointsCnt = Math.Min(addedPointsCnt, samples.PointsCnt);
                var lastDataRange = samples.GetRange(0, addedPointsCnt);
                ModifyLastSample(lastDataRange, indexers);

                // If the last point is still short of 20 after the top-up, nothing new is written.
                // The change has already gone up the layers through ModifyLastSample.
                if (addedPointsCnt + _lastPointCompress < 20)
                {
                    _lastPointCompress = (int)(_lastPointCompress + addedPointsCnt);
                    return true;
                }
                else _lastPointCompress = 0; //Сжимаемые точки набралось - новая запись со сжатой даты создается нижележащей логикой - иначе - мы не дойдем дальше    
            }
            if (addedPointsCnt == samples.PointsCnt) return true;
            // Фактически простая последовательна хрень - если кол-во остатка точек не делиться без 20 - следующая точка просто будет содержать меньше исходных точек сама
            // В этом случае после окончании пакета я могу упереться в ситуацию, что текущая точка содержит меньше 20 точек. Тогда новая точка в нее же дописываеться - и прочип особо не нужен
            List<DataRange> newRangesForWrite = new List<DataRange>(samples.PointsCnt / 20 + 1);
            //Составляем массив точек на чтение    
            while (addedPointsCnt < samples.PointsCnt)
            {
                // The final chunk of a packet may be shorter than 20. It becomes a partial last
                // point, and the fill tracks it through the modulo.
                int nPointsCategorised = Math.Min(20, samples.PointsCnt - addedPointsCnt);
                DataRange dataRange = samples.GetRange(addedPointsCnt, nPointsCategorised);
                newRangesForWrite.Add(dataRange);
                addedPointsCnt += nPointsCategorised;
                _lastPointCompress = (_lastPointCompress + nPointsCategorised) % 20;//Последняя точка может содержать меньше part точек - поэтому без этого нельзя
            }

            bool bResult = _storage.AddPoints(newRangesForWrite);
            // During restore the upper layers are rebuilt by RestoreIndexersRecursive, so the
            // packet is not passed up from here.
            if (_storage.InplaceRestoreModeActivated) return bResult; //Oбработка рестора сигнала - когда идет принудительный ресет (DDS)
            //Потом посылаем другой и так далее рекурсивно. обработка точем осуществляется в обратном порядке
            if (indexers.Count > ThisIndexerIndex + 1)
                bResult &= indexers[ThisIndexerIndex + 1].AddSamples(new DataPacket_DataRange(newRangesForWrite), indexers);
            else
            {
                // The top layer grows a new level only once it reaches 20000 points.
                if (_storage.PointsCnt < 20000) return bResult;
                // Passing -1 makes the new level's pre-store size be derived from this layer's
                // size divided by 20.
                bResult &= _CreateAndFillNextLevelIndexer(new DataPacket_DataRange(newRangesForWrite), indexers, -1);
            }
            return bResult;
        }

        //fromPoint - с какой точки начинаем преобразовать????
        protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFreeTime> indexers)
        {
            // The buffer is capped at one million points, which is the chunk size of the loop
            // below.
            List<DataRange> samples = new List<DataRange>((int)Math.Min(1000000, _storage.PointsCnt));
            bool retVal = true;
            FileMapperStorage_DataRange.PointerInFile lastZnPoint = null;
            SignalLayerFreeTime nextIndexer = indexers[ThisIndexerIndex + 1];
            // Points are read in chunks of one million. Each chunk is passed up before the next
            // one is read.
            for (long i = 0; i < pointsCnt; i += 1000000)
            {
                // Page unloading is locked while the iterator walks mapped pages. It is unlocked
                // in finally even if a read throws.
                FileMapperCache.Inst.LockPageUnload();

                int pointsCntInThisPack = (int)Math.Min(pointsCnt - i, 1000000);
                try
                {
                    samples.Clear();
                    // The iterator is kept across chunks, so each later chunk goes on from where
                    // the previous one stopped.
                    DataRange point = new DataRange();
                    bool bRes;
                    if (lastZnPoint == null)
                    {
                        lastZnPoint = _storage.GetPointIterator(fromPoint);
                        bRes = lastZnPoint.GetCurPoint(ref point);
                    }
                    else
                        bRes = lastZnPoint.GetNextPoint(ref point);
                    // A failed read means the file is shorter than its point count says, and this
                    // is reported as a load error.
                    if (bRes == false) throw new System.IO.FileLoadException();
                    samples.Add(point);

                    for (int j = 1; j < pointsCntInThisPack; j++)
                    {
                        bRes = lastZnPoint.GetNextPoint(ref point);
                        if (bRes == false) throw new System.IO.FileLoadException();
                        samples.Add(point);
                    }
                    retVal &= nextIndexer.AddSamples(new DataPacket_DataRange(samples), indexers);
                }
                finally
                {
                    FileMapperCache.Inst.UnlockPageUnload();
                }
            }
            return retVal;

        }

        internal override bool _CreateAndFillNextLevelIndexer(DataPacketFreeTime lastAddedPacket, List<SignalLayerFreeTime> indexers, long pointsBeforeFirstStore)
        {
            bool retVal = true;
            long pointsCntForEnum = _storage.PointsCnt;
            // The packet just added is already stored here. It is left out of the first pass and
            // sent separately after it, so its points stay in time order.
            if (lastAddedPacket != null) pointsCntForEnum -= lastAddedPacket.PointsCnt;
            if (pointsBeforeFirstStore < 0)
                pointsBeforeFirstStore = _PointsCntBeforeFirstStore / 20L;
            bool bCreateAutoRes;
            SignalLayerIndexer newIndexer;
            if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
                newIndexer = new SignalLayerIndexer("", this, LoadReason.CreateMemoryBased, 0, _fileAccessErrRegistrator, out bCreateAutoRes);
            else
                newIndexer = new SignalLayerIndexer(this.FileNameMask, this, LoadReason.CreateNew, pointsBeforeFirstStore, _fileAccessErrRegistrator, out bCreateAutoRes);
            // The new level must be in the list before filling starts, because the fill looks it
            // up by index.
            indexers.Add(newIndexer);
            // The new level takes on restore mode, so it is not saved as consistent while this
            // layer is being rebuilt.
            if (Storage.InplaceRestoreModeActivated)
                newIndexer.Storage.InplaceRestoreModeActivated = true;
            retVal &= _AddPointsFromThisLayerToNextLayer(0, pointsCntForEnum, indexers);
            if (lastAddedPacket != null && lastAddedPacket.PointsCnt > 0)
                retVal &= newIndexer.AddSamples(lastAddedPacket, indexers);
            return retVal;
        }

        #endregion

        public override bool Store(bool setReadonly)
        {
            if (null == _storage) return false;
            else return _storage.StoreFile(setReadonly);
        }

        #region RESTORE VALUES

        /// <summary>
        /// Что сделать перед рестором - удалить хвост - причем - не до , а после индекса
        /// </summary>
        /// <param name="removePointsAfterIndex"></param>
        internal override void RestoreAuto_Prepare(long removePointsAfterIndex)
        {
            // Restore mode is set even when nothing is removed, so the file is rewritten on store.
            _storage.InplaceRestoreModeActivated = true;
            if (removePointsAfterIndex < _storage.PointsCnt)
            {
                FileMapperCache.Inst.LockPageUnload();
                _storage.RemoveLastPoints(_storage.PointsCnt - removePointsAfterIndex);
                //!!! Самое важное - это обнуление флага - если после 2000 точек облома, обрезали данные назад - а точек в последнем файле осталось 1250 - естественно нужно сбросить флаг, до того как поедут новые данные на запись для модификации индексеров
                _lastPointCompress = 0;
                FileMapperCache.Inst.UnlockPageUnload();
            }
        }

        #endregion

        /// <summary>
        /// Widens the stored last point by the new samples' time end and extremes, then passes the
        /// same change up every layer above.
        /// </summary>
        internal override void ModifyLastSample(DataRange newLastSample, List<SignalLayerFreeTime> indexers)
        {
            byte[] dataLast = _storage.GetLastPoint();
            DataRange dataRange = new DataRange(dataLast, 0);
            dataRange.MaxTime = newLastSample.MaxTime;

            // If the stored extremes are a discontinuity, they are replaced outright, because
            // there is nothing to compare against.
            if (dataRange.MinSample.IsDiscontinuity)
            {
                dataRange.MinSample.Value = newLastSample.MinSample.Value;
                dataRange.MinSample.Time = newLastSample.MinSample.Time;
                dataRange.MaxSample.Value = newLastSample.MaxSample.Value;
                dataRange.MaxSample.Time = newLastSample.MaxSample.Time;
            }
            else if (!newLastSample.MinSample.IsDiscontinuity)
            {
                if (dataRange.MinSample.Value > newLastSample.MinSample.Value)
                {
                    dataRange.MinSample.Value = newLastSample.MinSample.Value;
                    dataRange.MinSample.Time = newLastSample.MinSample.Time;
                }
                if (dataRange.MaxSample.Value < newLastSample.MaxSample.Value)
                {
                    dataRange.MaxSample.Value = newLastSample.MaxSample.Value;
                    dataRange.MaxSample.Time = newLastSample.MaxSample.Time;
                }
            }

            dataRange.GetAsByte(ref dataLast, 0);
            _storage.ModifyLastPoint(dataLast);//Сохраняем - модификацию.

            if (indexers.Count > ThisIndexerIndex + 1)
                indexers[ThisIndexerIndex + 1].ModifyLastSample(newLastSample, indexers);
        }

        internal DataRange GetRangeX(long index)
        {
            FileMapperStorage_DataRange.PointerInFile zn = _storage.GetPointIterator(index);
            DataRange range = new DataRange();
            zn.GetCurPoint(ref range); return range;
        }

        internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            throw new Exception();
        }

        internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
        {
            NoPointsFound = true;
            RightSearchIndex = LeftSearchIndex;
            // Lower points covered by one point here: 20 to the power of this layer's index. For
            // example, index 2 gives 400.
            long currIndex = 20L;
            for (int i = 1; i < ThisIndexerIndex; i++)
                currIndex *= 20L;
            // Converts the index of the lower layer into an index of a point on this layer.
            long I = LeftSearchIndex / currIndex;
            if (I >= ThisIndexerPointsCnt) return new DataRange();
            FileMapperCache.Inst.LockPageUnload();
            try
            {
                FileMapperStorage_DataRange.PointerInFile zn = _storage.GetPointIterator(I);
                DataRange range = new DataRange();
                if (!zn.GetCurPoint(ref range)) return new DataRange();

                if (x_right.Value < range.MinTime) return new DataRange();
                // The left edge lies past the starting point, so the scan moves forward to the
                // first point whose end reaches it.
                if (x_left.FuzzyMin > range.MaxTime)
                {
                    do
                        if (!zn.GetNextPoint(ref range))
                        {
                            RightSearchIndex = FullPointsCnt;
                            return new DataRange();
                        }
                    while (x_left.Value > range.MaxTime);
                    LeftSearchIndex = zn.CurIndex * currIndex;
                }
                //Крайняя это точка или нет
                if (range.MaxTime >= x_right.Value)
                    return Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);

                #region Первая проблемная точка
                DataRange addRange = new DataRange();
                bool bRangeCreated = false;
                // The first point starts before the left edge, so only its part inside the edge is
                // taken from the lower layer, up to the start of the next point.
                if (range.MinTime < x_left.FuzzyMin)
                {
                    if (!zn.GetNextPoint(ref range))//Любые точки до указанного времени - значит недосчитал   
                    {
                        FuzzyPoint rightPoint = new FuzzyPoint(double.PositiveInfinity);
                        addRange = Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref rightPoint, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                        bRangeCreated = !NoPointsFound;
                        RightSearchIndex = FullPointsCnt;
                        return addRange;
                    }
                    else
                    {
                        if (range.MinTime >= x_right.Value)
                        {
                            return Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                        }
                        FuzzyPoint rightPoint = new FuzzyPoint(range.MinTime);
                        addRange = Indexers[ThisIndexerIndex - 1].CreateDataRange(ref x_left, ref rightPoint, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
                        bRangeCreated = !NoPointsFound;
                    }
                }
                #endregion
                #region Подсчитываем все целые точки
                // Points lying wholly inside the interval are merged at this level without going
                // down.
                while (range.MaxTime < x_right.Value)
                {
                    //Корректность при повторных вызовах - я могу делать следующий переход только для корректных значений
                    if (!bRangeCreated)
                    {
                        bRangeCreated = true;
                        addRange = range;
                    }
                    else
                        addRange.Union(ref range);
                    if (!zn.GetNextPoint(ref range))//Любые точки до указанного времени - значит недосчитал   
                    {
                        RightSearchIndex = FullPointsCnt;
                        NoPointsFound = !bRangeCreated;
                        return addRange;
                    }
                }
                #endregion
                if (range.MinTime >= x_right.Value)
                {
                    RightSearchIndex = Math.Min(zn.CurIndex * currIndex, FullPointsCnt);
                    NoPointsFound = !bRangeCreated;
                    return addRange;
                }
                #region Вторая проблемная точка
                // Right edge point: when the request ends nearer the point's start and the point
                // lies inside the fuzzy window, the point is left out.
                if (x_right.Value - range.MinTime < range.MaxTime - x_right.Value && range.MaxTime < x_right.FuzzyMax && range.MinTime > x_right.FuzzyMin)
                {
                    RightSearchIndex = Math.Min(zn.CurIndex * currIndex, FullPointsCnt);
                    NoPointsFound = !bRangeCreated;
                    return addRange;
                }
                // The point ends within the fuzzy right edge, so it is taken whole without going
                // down.
                if (range.MaxTime <= x_right.FuzzyMax)
                {
                    RightSearchIndex = Math.Min((zn.CurIndex + 1) * currIndex, FullPointsCnt);
                    NoPointsFound = false;
                    if (!bRangeCreated) return range;
                    addRange.Union(ref range);
                    return addRange;
                }
                else
                {
                    // Otherwise the part that overlaps is resolved by the lower layer, starting
                    // from this point's first lower index.
                    FuzzyPoint leftPoint = new FuzzyPoint(range.MinTime);
                    if (!bRangeCreated)
                        return Indexers[ThisIndexerIndex - 1].CreateDataRange(ref leftPoint, ref x_right, Indexers, zn.CurIndex * currIndex, out RightSearchIndex, out NoPointsFound);

                    DataRange addRange1 = Indexers[ThisIndexerIndex - 1].CreateDataRange(ref leftPoint, ref x_right, Indexers, zn.CurIndex * currIndex, out RightSearchIndex, out NoPointsFound);
                    if (NoPointsFound)
                    {
                        NoPointsFound = false;
                        return addRange;
                    }
                    addRange.Union(ref addRange1);
                    return addRange;
                }
                #endregion
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();
            }
        }
        /// <summary>
        /// Считаем все как идентичное. Что, если TABLE - у описателей разное количество полей? Лучше было бы измерять в байтах....
        /// </summary>
        internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
        {
            // Binary search over this layer's points between the given borders. On a hit it
            // narrows to the 20 child points below and goes on recursively.
            if (_storage.PointsCnt == 0) return 0;
            DataRange compressorPoint = new DataRange();
            if (time <= double.MinValue) return 0;
            if (time >= double.MaxValue) return FullPointsCnt;
            long middleIndex;
            while (nLeftBorder + 1 != nRightBorder)//Поток попал на точку, которая охватывает весь интервал, но точка на нашем уровне еще не расскрыта
            {
                middleIndex = (nLeftBorder + nRightBorder) / 2;
                if (middleIndex >= _storage.PointsCnt)
                    return FullPointsCnt;
                byte[] data = _storage.GetPointInternal(middleIndex);
                if (data == null) throw new System.IO.FileLoadException();
                compressorPoint.Reinit(data);

                if (compressorPoint.MaxTime < time)//Важно - если время не точно равно границе - поток не станет в списке 
                {
                    // When the borders meet past a point's end, the time falls in a gap between
                    // points. The answer is scaled down to the base level and clamped to the full
                    // point count.
                    nLeftBorder = middleIndex + 1;//Это правая граница равна левой
                    if (nLeftBorder == nRightBorder)
                    {
                        for (int i = 0; i < ThisIndexerIndex; i++)
                            nLeftBorder = nLeftBorder * 20L;
                        return Math.Min(nLeftBorder, FullPointsCnt);
                    }
                    continue;
                }
                if (compressorPoint.MinTime > time)
                {
                    nRightBorder = middleIndex;
                    continue;
                }
                nLeftBorder = middleIndex;
                break;
            }
            // Bounds in the lower layer for the matched point: 20 children, fewer for the final
            // partly filled point.
            nLeftBorder *= 20L;
            nRightBorder = Math.Min(nLeftBorder + 20L, _prevLevelIndexer.ThisIndexerPointsCnt);
            return _prevLevelIndexer.FindPointIndexByTime(time, nLeftBorder, nRightBorder);
        }

        #region ExportData

        public override bool ExportToFile(string fileNameMask, SignalType type)
        {
            type |= SignalType.Memory | SignalType.FreeTime | SignalType.SingleValues | SignalType.UpperIndexer;
            // The layer index goes into the file name mask, the same way as when the layer was
            // created.
            fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
            return _storage.ExportToFile(fileNameMask, type);
        }
        #endregion
    }//end class
}
