using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Libraries.Signals
{
  /// <summary>
  /// В данном индексере аргументом является индекс, а значением является - выборка данных и её границы по времени (начало и конец) (диапазонный тип данных)
  /// Всегда работает со свободным временем
  /// <b>Размер отображаемого файла всегда кратен 20 и файл запрашивается по 20!!!!!!!!</b>
  /// </summary>
  public class SignalLayerProbValIndexer : SignalLayerFreeTime
  {
    /// <summary>Хранилище данных</summary>
    FileMapperStorage_DataRangeProb _storage;

    /// <summary>Хранилище всех данных</summary>
    public override FileMapperStorage Storage { get { return _storage; } }

    bool _lowLayerUsesProbSamples;

    /// <summary>Сколько сэмплов из полного последнего пакета сжато и записано в индексер</summary>
    int _lastPointCompress;

    /// <summary>Индексер более низкого уровня, с которым связан данный слой</summary>
    SignalLayerFreeTime _prevLevelIndexer;

    /// <summary>
    /// Конструктор создаёт закрытый индексер с созданием хранилища в файловом или памяти
    /// </summary>
    /// <param name="FileNameMask">Файл, в котором должны храниться данные</param>
    /// <param name="previousIndexer">Индекстер более низкого уровня, с которым будет связан данное слой</param>
    /// <param name="reason">Причина запуска</param>
    /// <param name="pointsCntBeforeFirstStore">Сколько точек со сжатием сохранено до первой записи сжатым значением (0 - не отображать пока ниже слои не заполнятся)</param>
    /// <param name="errReger">Оработчик ошибок на уровень выше, с возможностью сообщения исключений о ошибках для всех вызывающих методов</param>
    /// <param name="pointsCntWasAutoRestored">Были ли добавлены точки для воссоздания количества точек в предыдущем слое</param>
    internal SignalLayerProbValIndexer(string FileNameMask, SignalLayerFreeTime previousIndexer, LoadReason reason, bool lowLayerUsesProbSamples, long pointsCntBeforeFirstStore, IFileAccessErrorRegistrator errReger, out bool pointsCntWasAutoRestored) :
      base(FileNameMask, previousIndexer.ThisIndexerIndex + 1, pointsCntBeforeFirstStore, errReger)
    {
      _lowLayerUsesProbSamples = lowLayerUsesProbSamples;
      _prevLevelIndexer = previousIndexer;
      long pointsCntWasAutoRestoredCnt = 0;

      switch (reason)
      {
        case LoadReason.CreateMemoryBased:
          _storage = FileMapperStorage_DataRangeProb.CreateNewMemoryStorage();
          break;
        case LoadReason.CreateNew:
        case LoadReason.OpenRead:
        case LoadReason.OpenWrite:
          {
            // Each layer gets its own file name: the layer index goes in front of the original {0}
            // placeholder, so the placeholder stays free for later substitution.
            string fileMaskName = this.FileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
            SignalType type = SignalType.FreeTime | SignalType.ProbabilityRanges | SignalType.UpperIndexer;
            if (lowLayerUsesProbSamples)
              type = type | SignalType.ProbabilitySamples;
            else
              type = type | SignalType.SingleValues;
            if (reason == LoadReason.CreateNew)
            {
              Exception ex;
              _storage = FileMapperStorage_DataRangeProb.CreateNewFileMappingStorage(fileMaskName, type, pointsCntBeforeFirstStore, out ex);
              if (ex != null && errReger != null)
                errReger.RaiseFileAccessError(this, ex);
              break;
            }
            else if (reason == LoadReason.OpenWrite)
            {
              _storage = FileMapperStorage_DataRangeProb.OpenMappingStorage(fileMaskName, true, type, pointsCntBeforeFirstStore, out pointsCntWasAutoRestoredCnt);
              break;
            }
            else if (reason == LoadReason.OpenRead)
            {
              // Read-only opening never asks for points to be saved before the first store, so 0
              // is passed.
              _storage = FileMapperStorage_DataRangeProb.OpenMappingStorage(fileMaskName, false, type, 0, out pointsCntWasAutoRestoredCnt);
              break;
            }
          }
          break;
      }

      // Storage may already have restored points on open; the consistency check below can also set
      // this flag.
      pointsCntWasAutoRestored = pointsCntWasAutoRestoredCnt != 0;

      // Only opened storage can disagree with the layer below; new and memory storages start
      // empty.
      if (reason == LoadReason.OpenRead || reason == LoadReason.OpenWrite)
      {//Необходимо обновить количество хранимых данных (проверить, что количество данных совпадает с шириной слоя ниже)
        //Если не совпадает - удалить лишние данные в нижнем слое
        //[Наиболее частый случай - сервер закрылся во время сохранения данных - было сохранено меньше данных, чем точек в слое ниже]
        _lastPointCompress = (int)(previousIndexer.ThisIndexerPointsCnt % 20L);
        // Expected lower-layer count if this layer is consistent: every entry except the last
        // covers 20 lower points, the last covers the remainder. Example: 3 entries and 45 lower
        // points give 2*20+5 = 45.
        long presumablePrevLevelPointsCnt = Math.Max(0, ThisIndexerPointsCnt - 1) * 20L + _lastPointCompress;
        // A remainder of 0 with lower points present means the last entry is full and covers 20
        // points, not 0. Example: 3 entries and 60 lower points give 40+20 = 60.
        if (_lastPointCompress == 0 && previousIndexer.ThisIndexerPointsCnt > 0)
          presumablePrevLevelPointsCnt += 20L;
        // A mismatch usually means a save stopped part-way, so this layer holds entries the lower
        // layer cannot back.
        if (presumablePrevLevelPointsCnt != previousIndexer.ThisIndexerPointsCnt)
        {
          pointsCntWasAutoRestored = true;
          _lastPointCompress = 0;
          // Number of entries this layer can keep that are fully backed. When the lower count is
          // an exact multiple of 20, the last full block is dropped too, so it can be rebuilt.
          // Example: 60 lower points allow 2 entries, 61 allow 3.
          long maxEstimatedPrevLevelPointsCntInThisLayer = previousIndexer.ThisIndexerPointsCnt / 20L;
          if (previousIndexer.ThisIndexerPointsCnt % 20L == 0)
            maxEstimatedPrevLevelPointsCntInThisLayer = Math.Max(0, maxEstimatedPrevLevelPointsCntInThisLayer - 1);
          if (ThisIndexerPointsCnt > maxEstimatedPrevLevelPointsCntInThisLayer)
          {
            // Restore mode is switched on before trimming. AddSamples then stops passing data up
            // while the missing entries are rebuilt.
            _storage.InplaceRestoreModeActivated = true;
            _storage.RemoveLastPoints(ThisIndexerPointsCnt - maxEstimatedPrevLevelPointsCntInThisLayer);
          }
        }
      }

      _storage.OnNeedAdditionalInfoForHeader += _storage_OnNeedAdditionalInfoForHeader;
      _storage.OnFileAccessError += _storage_OnFileAccessError;
    }

    /// <summary>Сколько сэмплов из полного последнего пакета сжато и записано в индексер</summary>
    public override int LastPointCompression { get { return _lastPointCompress; } }

    /// <summary>
    /// Счётчик точек было из-за использования диапазонов могут размываться и даже удваиваться (уменьшаться невозможно),
    /// но это маловероятно для данного индексера (может быть из-за других слоёв)
    /// </summary>
    public override long FullPointsCnt { get { return _prevLevelIndexer.FullPointsCnt; } }

    /// <summary>
    /// Подключает новый пакет точек в текущий индексер
    /// </summary>
    /// <param name="samples">Пакет добавляемых точек</param>
    /// <param name="indexers">Список индексеров (разных слоёв)</param>
    /// <returns>true - всё сработало, false - были ошибки ввода/вывода</returns>
    internal override bool AddSamples(DataPacketFreeTime samples, List<SignalLayerFreeTime> indexers)
    {
      int samplesStart = 0;
      // The last stored entry is still filling. The first samples of the packet are merged into it
      // until it covers 20 lower points. Example: with 15 already compressed, up to 5 samples are
      // merged.
      if (_lastPointCompress > 0)
      {
        samplesStart = 20 - _lastPointCompress;
        samplesStart = Math.Min(samplesStart, samples.PointsCnt);
        DataRangeProb lastInfo = samples.GetRangeProb(0, samplesStart);
        ModifyLastSample(lastInfo, indexers);
        // The packet was too small to fill the open entry, so nothing new is appended.
        if (samplesStart + _lastPointCompress < 20)
        {
          _lastPointCompress = _lastPointCompress + samplesStart;
          return true;
        }
        _lastPointCompress = 0;
      }
      // Every sample went into the open entry.
      if (samplesStart == samples.PointsCnt)
        return true;
      var forAddition = new List<DataRangeProb>(samples.PointsCnt / 20 + 1);
      while (samplesStart < samples.PointsCnt)
      {
        // The last chunk may be shorter than 20. The remainder saved in _lastPointCompress lets
        // the next call continue filling that chunk.
        int curAddPoints = Math.Min(20, samples.PointsCnt - samplesStart);
        DataRangeProb info = samples.GetRangeProb(samplesStart, curAddPoints);
        forAddition.Add(info);
        samplesStart += curAddPoints;
        _lastPointCompress = (_lastPointCompress + curAddPoints) % 20;
      }
      bool bRes = _storage.AddPoints(forAddition);
      // During restore, upper layers are rebuilt separately, so new entries are not passed up
      // here.
      if (_storage.InplaceRestoreModeActivated)
        return bRes;
      if (indexers.Count > ThisIndexerIndex + 1)
      {
        // Only the entries just created are passed up; changes to the open entry reach the upper
        // layer through ModifyLastSample.
        bRes &= indexers[ThisIndexerIndex + 1].AddSamples(new DataPacket_DataRangeProb(forAddition), indexers);
        return bRes;
      }
      // A new upper layer is created only when this layer reaches 20000 entries.
      if (_storage.PointsCnt < 20000)
        return bRes;
      // The new layer copies all older entries and then adds forAddition itself, so those entries
      // must not be copied twice.
      bRes &= _CreateAndFillNextLevelIndexer(new DataPacket_DataRangeProb(forAddition), indexers, -1);
      return bRes;
    }

    /// <summary>
    /// Использется из AddSamples() для добавления данных из текущего слоя в слой большего уровня (нижний)
    /// </summary>
    /// <param name="fromPoint">Точка, с которой нужно начинать добавлять данные из текущего слоя в слой ниже</param>
    /// <param name="pointsCnt">Сколько данных необходимо добавить в нижний уровень из текущего</param>
    /// <param name="indexers">Список индексеров (разных слоёв)</param>
    protected override bool _AddPointsFromThisLayerToNextLayer(long fromPoint, long pointsCnt, List<SignalLayerFreeTime> indexers)
    {
      const long maxPackSizeToAdd = 1000000;

      List<DataRangeProb> temp = new List<DataRangeProb>((int)Math.Min(maxPackSizeToAdd, _storage.PointsCnt));
      bool bRes = true;
      FileMapperStorage_DataRangeProb.PointerInFile fistFileIterator = null;
      SignalLayerFreeTime lowLayer = indexers[ThisIndexerIndex + 1];

      // Data is copied in chunks of at most 1,000,000 entries so the temporary list stays bounded.
      // The iterator is kept between chunks, so only the first chunk reads the current point and
      // later chunks continue with GetNextPoint.
      for (long addPointsBytesStart = 0; addPointsBytesStart < pointsCnt; addPointsBytesStart += maxPackSizeToAdd)
      {
        // Page unloading stays locked while a chunk is read through the iterator, and is always
        // unlocked in finally, even when the read fails.
        FileMapperCache.Inst.LockPageUnload();
        int curAddCnt = (int)Math.Min(pointsCnt - addPointsBytesStart, maxPackSizeToAdd);
        try
        {
          temp.Clear();
          DataRangeProb elem = new DataRangeProb();
          int fileAddTo01Read = 0;
          if (fistFileIterator == null)
          {
            fistFileIterator = _storage.GetPointIterator(fromPoint);
            // A failed read is raised as an exception rather than leaving a gap in the upper
            // layer.
            if (!fistFileIterator.GetCurPoint(ref elem))
              throw new System.IO.FileLoadException();
            temp.Add(elem);
            fileAddTo01Read = 1;
          }
          for (; fileAddTo01Read < curAddCnt; ++fileAddTo01Read)
          {
            if (!fistFileIterator.GetNextPoint(ref elem))
              throw new System.IO.FileLoadException();
            temp.Add(elem);
          }
          bRes &= lowLayer.AddSamples(new DataPacket_DataRangeProb(temp), indexers);
        }
        finally
        {
          FileMapperCache.Inst.UnlockPageUnload();
        }
      }

      return bRes;
    }

    /// <summary>
    /// Создаёт слой индексера с более высоким уровнем (более низкий слой в файле)
    /// </summary>
    /// <param name="lastAddedPacket">Пакет, находящийся ниже по уровню, с добавленными данными. Если null, то значит можно добавить пакет из данного слоя на более высокий</param>
    /// <param name="indexers">Массив всех индексеров</param>
    /// <param name="pointsBeforeFirstStore">Сохранено первое значение после скольки добавленных точек, если задано значение большее 0 - переопределяет значение в _pointsCntBeforeFirstStore.
    /// Если задано значение меньше 0 - то значение берётся из _pointsCntBeforeFirstStore</param>
    /// <returns>true - если всё удачно сработало</returns>
    internal override bool _CreateAndFillNextLevelIndexer(DataPacketFreeTime lastAddedPacket, List<SignalLayerFreeTime> indexers, long pointsBeforeFirstStore)
    {
      bool bRes = true;
      long pointsCnt = _storage.PointsCnt;
      // Entries of the last packet are already in this storage. They are left out of the bulk copy
      // and added afterwards through AddSamples.
      if (lastAddedPacket != null)
        pointsCnt -= lastAddedPacket.PointsCnt;
      if (pointsBeforeFirstStore < 0)
        pointsBeforeFirstStore = _PointsCntBeforeFirstStore / 20L; // для нижних слоёв - коэффициент уменьшения
      bool pointsCntWasAutoRestored;
      SignalLayerProbValIndexer lowerLevel;
      if (_storage.CurMode == FileMapperStorage.StorageModeEx.MemoryBased)
        lowerLevel = new SignalLayerProbValIndexer("", this, LoadReason.CreateMemoryBased, _lowLayerUsesProbSamples, 0, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
      else
        lowerLevel = new SignalLayerProbValIndexer(FileNameMask, this, LoadReason.CreateNew, _lowLayerUsesProbSamples, pointsBeforeFirstStore, _fileAccessErrRegistrator, out pointsCntWasAutoRestored);
      indexers.Add(lowerLevel);
      // A layer created during restore has to stay in restore mode as well.
      if (this.Storage.InplaceRestoreModeActivated)
        lowerLevel.Storage.InplaceRestoreModeActivated = true;
      bRes &= _AddPointsFromThisLayerToNextLayer(0, pointsCnt, indexers);
      if (lastAddedPacket != null && lastAddedPacket.PointsCnt > 0)
        bRes &= lowerLevel.AddSamples(lastAddedPacket, indexers);
      return bRes;
    }

    /// <summary>
    /// Подготовка слоя к автовосстановлению неполных данных
    /// </summary>
    /// <param name="removePointsAfterIndex">Удалить все точки после текущей</param>
    internal override void RestoreAuto_Prepare(long removePointsAfterIndex)
    {
      _storage.InplaceRestoreModeActivated = true;
      // Nothing is removed when the index is at or past the current count; restore mode is still
      // switched on.
      if (removePointsAfterIndex < _storage.PointsCnt)
      {
        FileMapperCache.Inst.LockPageUnload();
        _storage.RemoveLastPoints(_storage.PointsCnt - removePointsAfterIndex);
        // After trimming, the last entry is treated as complete, so later samples start a new
        // entry.
        _lastPointCompress = 0;
        FileMapperCache.Inst.UnlockPageUnload();
      }
    }

    /// <summary>
    /// Изменяет последнюю выборку на переданную с синхронизацией индексером более низкого эшелона
    /// </summary>
    /// <param name="newLastSample">Значение для обновления</param>
    /// <param name="indexers">Список всех индексеров</param>
    internal override void ModifyLastSample(DataRangeProb newLastSample, List<SignalLayerFreeTime> indexers)
    {
      byte[] lastPointData = _storage.GetLastPoint();
      DataRangeProb lastInfo = new DataRangeProb(lastPointData, 0);
      // MaxTime is set directly so the entry ends at the newest sample, then the ranges are
      // merged. The same new sample, not the merged entry, is passed upward, where it is merged
      // again.
      lastInfo.MaxTime = newLastSample.MaxTime;
      lastInfo.Union(ref newLastSample);
      lastInfo.GetAsByte(ref lastPointData, 0);
      _storage.ModifyLastPoint(lastPointData);
      if (indexers.Count > ThisIndexerIndex + 1)
        indexers[ThisIndexerIndex + 1].ModifyLastSample(newLastSample, indexers);
    }

    internal DataRangeProb GetRangeX(long index)
    {
      FileMapperStorage_DataRangeProb.PointerInFile t = _storage.GetPointIterator(index);
      DataRangeProb elem = new DataRangeProb();
      t.GetCurPoint(ref elem);
      return elem;
    }

    /// <summary>
    /// Возвращает минимальную и максимальную границу по диапазонам точке за предел, ограниченный значениями x_left и x_right
    /// </summary>
    /// <param name="x_left">Начало диапазона</param>
    /// <param name="x_right">Конец диапазона</param>
    /// <param name="Indexers">Весь список индексеров, созданных ранее</param>
    /// <param name="LeftSearchIndex">Левая граница поиска во всех данных</param>
    /// <param name="RightSearchIndex">Правая граница поиска во всех данных</param>
    /// <param name="NoPointsFound">True - если значения найти не удалось</param>
    /// <returns>Данный индексер никогда не использует сжатые диапазоны, т.е. ВСЕГДА проходит по всем значениям.</returns>
    internal override DataRange CreateDataRange(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
    {
      return new DataRange(CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound));
    }

    /// <summary>
    /// Возвращает минимальную и максимальную границу по диапазонам точке за предел, ограниченный значениями x_left и x_right
    /// </summary>
    /// <param name="x_left">Начало диапазона</param>
    /// <param name="x_right">Конец диапазона</param>
    /// <param name="Indexers">Весь список индексеров, созданных ранее</param>
    /// <param name="LeftSearchIndex">Левая граница поиска во всех данных</param>
    /// <param name="RightSearchIndex">Правая граница поиска во всех данных</param>
    /// <param name="NoPointsFound">True - если значения найти не удалось</param>
    /// <returns>Данный индексер никогда не использует сжатые диапазоны, т.е. ВСЕГДА проходит по всем значениям.</returns>
    internal override DataRangeProb CreateDataRangeProb(ref FuzzyPoint x_left, ref FuzzyPoint x_right, List<SignalLayerFreeTime> Indexers, long LeftSearchIndex, out long RightSearchIndex, out bool NoPointsFound)
    {
      NoPointsFound = true;
      RightSearchIndex = LeftSearchIndex;
      // Lower-layer points covered by one entry of this layer: 20 to the power of the layer index.
      // Example: layer 2 gives 400.
      long curIndexDataSize = 20L;
      for (int i = 1; i < ThisIndexerIndex; ++i)
        curIndexDataSize *= 20L;
      // LeftSearchIndex counts lowest-layer points, so it is scaled down to an entry of this
      // layer.
      long curIndex = LeftSearchIndex / curIndexDataSize;
      // Предотвращаем чтение из файла поссительно невалидных данных
      if (curIndex >= ThisIndexerPointsCnt)
        return new DataRangeProb();
      FileMapperStorage_DataRangeProb.PointerInFile it = _storage.GetPointIterator(curIndex);
      DataRangeProb min = new DataRangeProb();
      if (!it.GetCurPoint(ref min))
        return new DataRangeProb();

      if (x_right.Value < min.MinTime)
        return new DataRangeProb();
      if (x_left.FuzzyMin > min.MaxTime)
      {
        do
        {//Пропускаем неподходящие элементы
          if (!it.GetNextPoint(ref min))
          {//Конец файла - просто возвращаем пустые данные. Считаем, что диапазонов справа точек - нет
            RightSearchIndex = FullPointsCnt;
            return new DataRangeProb();
          }
        } while (x_left.Value > min.MaxTime);
        // The left index is moved to the first lower point of the first matching entry, so lower
        // searches start there.
        LeftSearchIndex = it.CurIndex * curIndexDataSize; // переопределяем левый индекс
      }
      // A single entry spans the whole request, so the more precise lower layer answers it.
      if (min.MaxTime >= x_right.Value)
      {//Достигли предела правой границы, значит всё найдено, можно с минимальной погрешностью возвращать найденные значения
        return (DataRangeProb)Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
      }

      DataRangeProb res = new DataRangeProb();
      bool bWasEl = false;

      // This entry starts before the fuzzy left edge. Its part up to the next entry's start is
      // taken from the lower layer, and whole entries follow.
      if (min.MinTime < x_left.FuzzyMin)
      {//Если погрешность есть с левой стороны - то необходимо её устранить. Для этого ищем точки на нижнем слое
        if (!it.GetNextPoint(ref min))
        {//Конец файла - просто возвращаем все данные слоя ниже, т.к. справа от точки x_right ничего больше нет
          var fuzzyright = new FuzzyPoint(double.PositiveInfinity); // т.к. все точки справа закончились
          res = (DataRangeProb)Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref fuzzyright, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
          bWasEl = !NoPointsFound;
          RightSearchIndex = FullPointsCnt;
          return res;
        }

        if (min.MinTime >= x_right.Value)
          return (DataRangeProb)Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref x_right, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
        var x_left_2 = new FuzzyPoint(min.MinTime);
        res = (DataRangeProb)Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref x_left, ref x_left_2, Indexers, LeftSearchIndex, out RightSearchIndex, out NoPointsFound);
        bWasEl = !NoPointsFound;
      }

      // Whole entries that end before x_right are merged without going down a layer.
      while (min.MaxTime < x_right.Value)
      {
        if (!bWasEl)
        {
          bWasEl = true;
          res = min;
        }
        else
          res.Union(ref min);

        if (!it.GetNextPoint(ref min))
        {//Конец файла - просто добавляем всё что есть, т.к. данных больше нет
          RightSearchIndex = FullPointsCnt;
          NoPointsFound = !bWasEl;
          return res;
        }
      }
      if (min.MinTime >= x_right.Value)
      {//there is no points between x_left and x_right or we found all result points
        RightSearchIndex = Math.Min(it.CurIndex * curIndexDataSize, FullPointsCnt);
        NoPointsFound = !bWasEl;
        return res;
      }
      // The last entry crosses x_right but lies mostly past it and within the fuzzy margins, so it
      // is left out without going down a layer.
      if (x_right.Value - min.MinTime < min.MaxTime - x_right.Value && min.MaxTime < x_right.FuzzyMax && min.MinTime > x_right.FuzzyMin)
      {
        RightSearchIndex = Math.Min(it.CurIndex * curIndexDataSize, FullPointsCnt); // ну и что, что границы мы не засчитали - это рабочий вариант
        NoPointsFound = !bWasEl;
        return res; // Реальное округление в таком случае можно не использовать. Мы не проверяли не количество точек, не как близко они перед этим проходили
      }
      else if (min.MaxTime <= x_right.FuzzyMax)
      {// Добавляем последнюю точку - а вдруг ей не захватили
        RightSearchIndex = Math.Min(((it.CurIndex + 1) * curIndexDataSize), FullPointsCnt);
        NoPointsFound = false;
        if (!bWasEl)
          return min;
        res.Union(ref min);
        return res;
      }
      //Если мы дошли до этого места - значит в следующем слое точка, но она не настолько подходящая, чтобы её полностью засчитать - нужнио порезать следующие слои
      var fz_x_left = new FuzzyPoint(min.MinTime);
      if (!bWasEl)
        return (DataRangeProb)Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref fz_x_left, ref x_right, Indexers, it.CurIndex * curIndexDataSize, out RightSearchIndex, out NoPointsFound);

      var resLower = (DataRangeProb)Indexers[ThisIndexerIndex - 1].CreateDataRangeProb(ref fz_x_left, ref x_right, Indexers, it.CurIndex * curIndexDataSize, out RightSearchIndex, out NoPointsFound);
      // The lower layer found nothing, but the result from this layer still stands.
      if (NoPointsFound)
      {
        NoPointsFound = false;
        return res; // RightSearchIndex от верхнего слоя будет более подходящим
      }
      res.Union(ref resLower);
      return res;
    }

    /// <summary>
    /// Отыскивает индекс первой точки, которая со свободной степенью <b>включает</b> в себя данное время
    /// nLeftBorder = 0, nRightBorder = FullPointsCnt
    /// </summary>
    /// <param name="time">Время, сводобное или несвободное, для отыскания точек</param>
    /// <param name="nLeftBorder">Левая граница для поиска</param>
    /// <param name="nRightBorder">Правая граница для поиска</param>
    /// <returns>Индекс первой точки, которая со свободной степенью включает в себя данное время</returns>
    internal override long FindPointIndexByTime(double time, long nLeftBorder, long nRightBorder)
    {
      // An empty layer gives index 0 for any time.
      if (_storage.PointsCnt == 0)
        return 0;
      DataRangeProb dat = new DataRangeProb();
      if (time <= double.MinValue)
        return 0;
      else if (time >= double.MaxValue)
        return FullPointsCnt;
      long pos;
      while (true)
      {
        // The search has narrowed to one entry, which is searched in the lower layer.
        if (nLeftBorder + 1 == nRightBorder)
        {
          pos = nLeftBorder;
          break;
        }
        pos = (nLeftBorder + nRightBorder) / 2;
        // The midpoint can lie past the stored entries when the borders are given in lower-layer
        // units, and then the end index is returned.
        if (pos >= _storage.PointsCnt)
          return FullPointsCnt;
        byte[] temp = _storage.GetPointInternal(pos);
        if (temp == null)
          throw new System.IO.FileLoadException();
        dat.Reinit(temp);
        if (dat.MaxTime < time)
        { // Проверяем минимум idle-значения
          nLeftBorder = pos + 1;
          if (nLeftBorder == nRightBorder)
          {
            // No entry here contains the time; the next index is scaled to lowest-layer points,
            // once for each layer. Example: entry 3 on layer 2 gives 3*20*20 = 1200.
            for (int i = 0; i < ThisIndexerIndex; ++i)
              nLeftBorder = nLeftBorder * 20L;
            return Math.Min(nLeftBorder, FullPointsCnt);
          }
          continue;
        }
        //Проверяем максимум значения (можно даже без проверки на минимум, только если не идёт прямая валидация,
        //т.к. пары значений тогда могут быть 0-1,1-2,1-2,2-3 (т.е. 3 не нашли бы))
        if (dat.MinTime > time)
        {
          nRightBorder = pos;
          continue;
        }
        break;
      }
      // The matching entry covers 20 lower points. The search goes on inside them, with the end
      // clamped to the lower layer's count for the last, partial block.
      nLeftBorder = pos;
      nLeftBorder *= 20L;
      nRightBorder = Math.Min(nLeftBorder + 20L, _prevLevelIndexer.ThisIndexerPointsCnt);
      return _prevLevelIndexer.FindPointIndexByTime(time, nLeftBorder, nRightBorder);
    }

    /// <summary>
    /// Сохраняет данные в файл, либо идёт по цепочке - пока слой не достигнет слоя данных
    /// </summary>
    /// <param name="setReadonly">True - установить флаг только для чтения у файла - это можно сделать, если больше не будет изменяться</param>
    /// <returns>true - если всё удачно сработало</returns>
    public override bool Store(bool setReadonly)
    {
      if (_storage == null)
        return false;
      return _storage.StoreFile(setReadonly);
    }

    /// <summary>
    /// Извлекает все данные из текущего слоя и сохраняет в файл, либо идёт по цепочке к слою с данными,
    /// а те данные сохраняют всё целиком в файл
    /// 
    /// ВНИМАНИЕ - если SignalType содержит соотв. - все данные будут потеряны, но будут созданны заново (будут заново созданны данные регрессии, если запрошено)
    /// </summary>
    /// <param name="fileNameMask">Маска имени файла для сохранения</param>
    /// <param name="type">Метаинформация для сохранения</param>
    /// <returns>true - если всё удачно сработало</returns>
    public override bool ExportToFile(string fileNameMask, SignalType type)
    {      
      // Export always marks the data as a free-time probability upper layer in memory form,
      // whatever type the caller passes.
      type = type | SignalType.Memory | SignalType.FreeTime | SignalType.ProbabilityRanges| SignalType.UpperIndexer;
      fileNameMask = fileNameMask.Replace("{0}", ThisIndexerIndex.ToString("0") + "{0}");
      return _storage.ExportToFile(fileNameMask, type);
    }
  }
}
