/*
 * Keeps a signal's data in a list of storage layers, where element 0 is the base layer and any
 * further elements are index layers chained to the one before. The constructor only records the
 * name, group and file mask, so InitNewSignal or InitOpenSignal must run next: both build layers
 * through the abstract CreateLayer, and later members use _indexers[0]. The data rectangle, sensor
 * range, Y transform and X offset are shared state guarded by _locker. They are saved to the top
 * layer's header through its OnNeedAdditionalInfoForHeader event and read back by
 * ApplyStoredConfig when the signal is opened. Store, AutoSave and Flush remember the last write
 * result and raise fault or restored events only when that result changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using GraphComponent.Helpers;

namespace GraphComponent.Signal
{
    /// <summary>Класс, представляющий сигнал - абстрактный хранитель данных произвльного типа.</summary>
    public abstract class Signal<TSignalLayer> : ISignal, IDataSource, IDataSourceGraph, IDataSourceSimple, IDataSourceTable, IDisposable, IAutoSave, IFileAccessErrorRegistrator where TSignalLayer : class, ISignalLayer
    {
        /// <summary>
        /// No layer exists yet. An empty fileNameMask makes the signal memory-based, as
        /// IsMemoryBased reports.
        /// </summary>
        protected Signal(string name, string group, string fileNameMask)
        {
            _name = name;
            _group = group;
            _filePathMask = fileNameMask;
        }

        /// <summary>
        /// A new signal is always writable, which lets AutoSaveInterval register it for autosave. A
        /// file mask gives a CreateNew layer that holds pointsCntForFirstStore points before its
        /// first store; an empty mask gives a memory layer with a count of 0.
        /// </summary>
        protected void InitNewSignal(double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            _allowWrite = true;
            _sensorMin = sensorMin;
            _sensorMax = sensorMax;
            _pointCountForFirstStore = pointsCntForFirstStore;

            TSignalLayer lowLayer;

            if (_filePathMask.Length > 0)
                lowLayer = CreateLayer(_filePathMask, null, LoadReason.CreateNew, _pointCountForFirstStore);
            else
                lowLayer = CreateLayer("", null, LoadReason.CreateMemoryBased, 0);

            // Page-store notifications reset the autosave timer and are forwarded through this
            // signal's own OnPageStored.
            lowLayer.OnPageStored += _OnFileStorageStorePage;

            _indexers.Add(lowLayer);

            // Hooks the layer's header request to the writer in this class, so the sensor range,
            // transform and X offset go into the header that ApplyStoredConfig reads on open.
            lowLayer.OnNeedAdditionalInfoForHeader += lowLayer_OnNeedAdditionalInfoForHeader;
        }
        public bool Clear()
        {
            return Clear(_sensorMin, _sensorMax, true);
        }
        public bool Clear(double sensorMin, double sensorMax)
        {
            return Clear(sensorMin, sensorMax, true);
        }
        public bool Clear(bool bSendDataChanged)
        {
            return Clear(_sensorMin, _sensorMax, bSendDataChanged);
        }
        /// <summary>
        /// Runs under the write lock. Every layer except the base is disposed and its files are
        /// deleted; a failed delete makes the result false but does not stop the remaining deletes.
        /// The base layer is emptied but kept, and the data rectangle, read-fault flag and sensor
        /// range are reset. OnDataChanged fires only after the lock is released.
        /// </summary>
        public virtual bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
        {
            bool success = true;

            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                // удаляем индексеры кроме основного
                if (_indexers.Count > 1)
                {
                    List<string> fileNames = new List<string>(_indexers.Count + 1);
                    // удаляем все кроме базового индексера
                    for (int i = 1; i < _indexers.Count; i++)
                    {
                        // File names are read before Dispose, because UsedFiles comes from the
                        // layer's storage.
                        fileNames.AddRange(_indexers[i].UsedFiles);
                        _indexers[i].Dispose();
                    }
                    // Leaves exactly one element, the base layer.
                    _indexers.RemoveRange(1, _indexers.Count - 1);
                    // удаляем соответствующие файлы
                    foreach (var fn in fileNames)
                    {
                        try
                        {
                            File.Delete(fn);
                        }
                        catch
                        {
                            success = false;
                        }
                    }
                }
                if (!_disposed)
                    _indexers[0].Clear();
                _dataRect = new RectD(0, 0, 0, 0);
                _fileReadFault = false;


                _sensorMin = sensorMin;
                _sensorMax = sensorMax;
            }
            if (notifyDataChanged)
                _RaiseDataChanged();
            return success;
        }

        /// <summary>
        /// Sensor limits start as NaN and are replaced by ApplyStoredConfig. AllowTestResume
        /// chooses between OpenForTestResume and OpenForView, and also decides whether the signal
        /// may be written and registered for autosave.
        /// </summary>
        protected virtual void InitOpenSignal(bool AllowTestResume, int pointsCntForFirstStore)
        {
            _allowWrite = AllowTestResume;
            _sensorMin = double.NaN;
            _sensorMax = double.NaN;
            _pointCountForFirstStore = pointsCntForFirstStore;

            LoadReason openType = (AllowTestResume ? LoadReason.OpenForTestResume : LoadReason.OpenForView);

            TSignalLayer topIndexer = CreateLayer(_filePathMask, null, openType, _pointCountForFirstStore);

            topIndexer.OnPageStored += _OnFileStorageStorePage;

            _indexers.Add(topIndexer);

            topIndexer.OnNeedAdditionalInfoForHeader += lowLayer_OnNeedAdditionalInfoForHeader;

            // пытаемся открыть все необходимые же индексеры
            int neededIndexers = topIndexer.GetNeededIndexersCnt();
            // Each extra layer expects fewer points than the one before, divided by the
            // compression of the previous layer. With a compression of 20, the value SignalLayer
            // returns, a first-store count of 10000 gives 500 for the second layer and 25 for the
            // third. All of this is integer division.
            int newIndexerCnt = _pointCountForFirstStore / (int)topIndexer.GetIndexCompression();

            TSignalLayer prevIndexer = topIndexer;
            for (int i = 1; i < neededIndexers; i++)
            {
                // Each new layer gets the previous one as PreviousIndexer, so the layers form a
                // chain starting from the top one.
                TSignalLayer newIndexer = CreateLayer(_filePathMask, prevIndexer, openType, newIndexerCnt);
                _indexers.Add(newIndexer);

                prevIndexer = newIndexer;
                newIndexerCnt /= (int)newIndexer.GetIndexCompression();
            }

            // Bounds are computed only after every needed layer is open. A failure throws
            // FileLoadException with the localized message.
            if (!UpdateBoundsInfo())
                throw new FileLoadException(string.Format(LocalizableResources.GetString(@"Sig_Err_LoadSignalFail"), _name));

            int readPtr = 0;
            // The header must parse and be used up exactly. Trailing bytes are treated as a load
            // failure, just like a parse error.
            if (!this.ApplyStoredConfig(topIndexer.HeaderData, ref readPtr) || readPtr != topIndexer.HeaderData.Length)
                throw new FileLoadException(string.Format(LocalizableResources.GetString(@"Sig_Err_LoadSignalFail"), _name));
        }

        /// <summary>
        /// Writes 33 bytes: a version byte of 2, then sensorMin and sensorMax as 8-byte doubles,
        /// multiplier and offset as 4-byte floats, and the X offset as an 8-byte double. This
        /// layout must match what ApplyStoredConfig reads.
        /// </summary>
        protected virtual void lowLayer_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
        {
            exInfo.Add((byte)2);
            // версия 2
            // SensorMin, SensorMax
            exInfo.AddRange(BitConverter.GetBytes(_sensorMin));
            exInfo.AddRange(BitConverter.GetBytes(_sensorMax));
            exInfo.AddRange(BitConverter.GetBytes(this.Transform.Multiplier));
            exInfo.AddRange(BitConverter.GetBytes(this.Transform.Offset));
            exInfo.AddRange(BitConverter.GetBytes(this._xAxisAdditionalOffset)); // add в версии 2
        }

        /// <summary>Восстанавливает параметры сигнала, сохранённые в заголовке хранилища.</summary>
        protected virtual bool ApplyStoredConfig(byte[] storedExData, ref int readPtr)
        {
            // A header with no extra bytes is accepted and resets the sensors to NaN and the
            // transform to identity.
            if (storedExData.Length - readPtr == 0)
            {
                _sensorMin = _sensorMax = double.NaN;
                this.Transform.Multiplier = 1;
                this.Transform.Offset = 0;
                return true;
            }

            byte version = storedExData[readPtr];
            readPtr++;
            // Only versions 1 and 2 are read. Version 1 needs 24 bytes after the version byte: two
            // doubles and two floats. Version 2 needs 8 more for the X offset.
            if (version == 0 || version > 2)
                return false;
            if (version == 1 && storedExData.Length - readPtr < 24)
                return false;
            if (version == 2 && storedExData.Length - readPtr < 32)
                return false;

            // SensorMin, SensorMax
            _sensorMin = BitConverter.ToDouble(storedExData, readPtr);
            readPtr += 8;
            _sensorMax = BitConverter.ToDouble(storedExData, readPtr);
            readPtr += 8;

            // Order is checked only if at least one limit is a number. Any comparison with NaN is
            // false, so min 0 with max NaN is invalid, while both NaN passes.
            bool valid = true;
            if (!double.IsNaN(_sensorMin) || !double.IsNaN(_sensorMax))
                valid &= _sensorMin <= _sensorMax;

            // The Multiplier and Offset setters recompute the transform's identity flag, which
            // decides whether RectTransform and ListTransform do anything.
            this.Transform.Multiplier = BitConverter.ToSingle(storedExData, readPtr);
            readPtr += 4;
            this.Transform.Offset = BitConverter.ToSingle(storedExData, readPtr);
            readPtr += 4;

            if (version < 2)
                this.XAxisAdditionalOffset = 0;
            else
            {
                this.XAxisAdditionalOffset = BitConverter.ToDouble(storedExData, readPtr);
                readPtr += 8;
            }

            // All fields have already been read and readPtr has moved past them, even when this
            // returns false.
            valid &= !float.IsNaN(this.Transform.Multiplier) && !float.IsInfinity(this.Transform.Multiplier)
                && !float.IsNaN(this.Transform.Offset) && !float.IsInfinity(this.Transform.Offset)
                && !double.IsNaN(_xAxisAdditionalOffset) && !double.IsInfinity(_xAxisAdditionalOffset);
            return valid;
        }

        /// <summary>
        /// AutoSave writes nothing until PointsCnt reaches this count.
        /// </summary>
        private int _pointCountForFirstStore;


        #region ISignal Members
        public abstract SignalType Type { get; }
        /// <summary>Конструктор логического сигнала, который будет писать в указанный файл.
        /// Для определения типа сигнала, из которого будет построен данный, вызывает CreateLayer. </summary>
        protected abstract TSignalLayer CreateLayer(string FileNameMask, TSignalLayer PreviousIndexer, LoadReason reason, int pointsCntBeforeFirstStore);


        /// <summary>Импортирует указанный сигнал. Отталкивается от указанного шаблона файлов.
        /// Для индексированных типов работает не совсем обычно - если файл сигнала не существует, пытается его спеегенерить по файлу данных. Старый сигнал уничтожается.</summary>
        public abstract void ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile, OnRestoreProgressUpdate RestoreProgressUpdate, out string logLine);



        /// <summary>Обновляет размеры информации о прямоугольниках данных и перепридёлы сенсоров.</summary>
        protected abstract bool UpdateBoundsInfo();
        #endregion

        #region IDataSource Members
        public object Tag { get { return _Tag; } set { _Tag = value; } }
        /// <summary>Имя данного хранилища.</summary>
        public string Name { get { return _name; } set { _name = value; } }


        /// <summary>Возвращает список последовательностей точек, описывающих кривую, по указанному или около него времени.</summary>
        /// <returns>True - если данные есть, false - если нет и внутренняя ошибка.</returns>
        public abstract bool GetTableData(long index, int count, ref DataSample[] data);
        public abstract double GetPointTime(long nIndex);
        /// <summary>Возвращает индекс точки с самой близкой временной координатой.</summary>
        public abstract long FindPointByX(double x);
        #endregion

        #region IDataSource Members

        public string Group { get { return _group; } set { _group = value; } }
        public string FullName
        {
            get
            {
                if (String.IsNullOrEmpty(Group))
                    return Name;
                return String.Format(@"{0} ({1})", Name, Group);
            }
        }

        #endregion

        private object _Tag;
        private string _name;
        private string _group = "";







        #region IDataSourceGraph Members

        /// <summary>Возвращает список точек, подготовленных для вывода, исключительно точек из указанного диапазона.</summary>
        /// <returns>True - если данные есть, false - если нет и внутренняя ошибка.</returns>
        public abstract bool GetGraphData(Axis xAxis, ref GraphSample[] data, AbortFlag asyncAbort);
        #endregion

        #region IDataSourceSimple Members

        /// <summary>
        /// Returns a transformed copy, so _dataRect stays untransformed. The X offset is not
        /// applied here. With a negative multiplier, Top and Bottom are swapped: multiplier -2,
        /// offset 0, Top 5, Bottom 1 gives Top -2 and Bottom -10.
        /// </summary>
        public RectD DataRect { get { RectD r = new RectD(_dataRect); Transform.RectTransform(ref r); return r; } }

        /// <summary>
        /// Only widens the X span and ignores NaN or infinite times. With Left 0 and Right 10, a
        /// time of 12 sets Right to 12 and a time of -3 sets Left to -3. A time inside the span
        /// changes nothing.
        /// </summary>
        public void ExtendTimeRange(double time, bool redraw)
        {
            if (double.IsNaN(time) || double.IsInfinity(time))
                return;
            if (_dataRect.Left > time)
                _dataRect.Left = time;
            else if (_dataRect.Right < time)
                _dataRect.Right = time;

            if (redraw)
                _RaiseDataChanged();
        }

        /// <summary>
        /// The raw data bottom stands in when no sensor minimum is known. The transform is not
        /// applied.
        /// </summary>
        public double SensorMin
        {
            get
            {
                if (!double.IsNaN(_sensorMin))
                    return _sensorMin;
                return _dataRect.Bottom;
            }
        }

        public double SensorMax
        {
            get
            {
                if (!double.IsNaN(_sensorMax))
                    return _sensorMax;
                return _dataRect.Top;
            }
        }

        /// <summary>Добавок к позиции по оси Ох, полезная при отображении параметров одной последовательности на фоне другой - растягивание или перемешивание всей функции.</summary>
        public double XAxisAdditionalOffset { get { return _xAxisAdditionalOffset; } set { _xAxisAdditionalOffset = value; } }
        protected double _xAxisAdditionalOffset = 0;

        /// <summary>
        /// Runs under the read lock. With no points, dataRange is null, and sensorRange exists only
        /// when both sensor limits pass Check.Valid; it then spans the unshifted data X range.
        /// Otherwise dataRange is a copy shifted by the X offset. sensorRange shares that X span
        /// and falls back to the data bounds separately for each missing limit. Finally the Y
        /// transform is applied to any non-null result.
        /// </summary>
        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                if (this.PointsCnt == 0)
                {
                    dataRange = null;

                    if (Check.Valid(_sensorMin) && Check.Valid(_sensorMax))
                        sensorRange = new RectD(_dataRect.Left, _dataRect.Right, _sensorMin, _sensorMax);
                    else
                        sensorRange = null;
                }
                else
                {
                    dataRange = new RectD(_dataRect);

                    // применяем смещения
                    dataRange.Left += _xAxisAdditionalOffset;
                    dataRange.Right += _xAxisAdditionalOffset;

                    sensorRange = new RectD(dataRange.Left, dataRange.Right,
                        Check.Valid(_sensorMin) ? _sensorMin : dataRange.Bottom,
                        Check.Valid(_sensorMax) ? _sensorMax : dataRange.Top);
                }

                // применяем преобразования
                if (!this.Transform.IsEmpty())
                {
                    if (dataRange != null)
                        this.Transform.RectTransform(ref dataRange);
                    if (sensorRange != null)
                        this.Transform.RectTransform(ref sensorRange);
                }
            }
        }
        #endregion



        protected RectD _dataRect = new RectD(0, 0, 0, 0);
        protected double _sensorMin = double.NaN;
        protected double _sensorMax = double.NaN;
        private LinearTransform _transform = new LinearTransform();
        /// <summary>Преобразует ось ординат (Оу) путём перемножения точек сигнала на множитель и добавления смещения.</summary>
        public LinearTransform Transform { get { return _transform; } set { _transform = value; } }
        /// <summary>
        /// Shared by every member that reads or changes layers or bounds, and exposed through
        /// Locker so callers can take it too.
        /// </summary>
        internal readonly ReaderWriterLock _locker = new ReaderWriterLock();

        /// <summary>Индексеры сигнала. В случае индексированного типа есть ещё и вторичный индексер, 1 базовая мета-информация сигнала, 2 непосредственное хранилище сигнала.
        /// В случае essense-сигнала он такой же, как для обычного типа.</summary>
        protected readonly List<TSignalLayer> _indexers = new List<TSignalLayer>(10);
        private readonly string _filePathMask;
        public string FilePathMask { get { return _filePathMask; } }
        /// <summary>
        /// An empty mask means the data is memory-based and no file is involved, so Store, AutoSave
        /// and Flush return false.
        /// </summary>
        public bool IsMemoryBased { get { return _filePathMask.Length == 0; } }

        /// <summary>Возвращает набор используемых файлов, в том числе и базовый индексер, но мапперы записи/чтения не включает.</summary>
        public List<string> UsedFiles { get { using (new SetLockRW(_locker, SetLockRW.Access.Read)) { List<string> items = new List<string>(_indexers.Count); foreach (var l in _indexers) { items.AddRange(l.UsedFiles); } return items; } } }

        /// <summary>
        /// Set by the init methods and cleared by Store(true). AutoSaveInterval registers for
        /// autosave only while this is true.
        /// </summary>
        private bool _allowWrite = false;

        protected bool _fileReadFault = false;
        /// <summary>
        /// Holds the result of the last store attempt, so fault and restored events fire once per
        /// change and not on every failed save.
        /// </summary>
        protected bool _fileWriteFault = false;

        #region IDataSourceSimple Members


        /// <summary>
        /// Every layer is stored even after one fails, because bool &amp;= does not short-circuit.
        /// Store(true) also removes the autosave registration and forbids writes. Events fire after
        /// the lock is released: failing after a success raises OnFileWriteFault, and succeeding
        /// after a failure raises OnFileWriteRestored.
        /// </summary>
        public bool Store(bool setReadonly)
        {
            if (IsMemoryBased)
                return false;
            bool success = true;
            bool fileWriteLastFaultState;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                FileMapperCache.Inst.LockPageUnload(); // должен обязательно вызываться попарно с аналогичным вызовом
                fileWriteLastFaultState = _fileWriteFault;
                foreach (var li in _indexers)
                    success &= li.Store(setReadonly);
                _fileWriteFault = !success;
                FileMapperCache.Inst.UnlockPageUnload();

                if (setReadonly && _registeredForAutoSave)
                {
                    FileMapperCache.Inst.UnregAutoSave(_indexers[0].FileNameMask);
                    _registeredForAutoSave = false;
                }
                if (setReadonly)
                    _allowWrite = false;
            }

            if (!success && !fileWriteLastFaultState)
                _RaiseFileWriteFault();
            else if (success && fileWriteLastFaultState)
                _RaiseFileWriteRestored();

            return success;
        }

        /// <summary>
        /// The mask must be non-empty and contain the "{0}" placeholder, and at least one layer
        /// must exist. Only the base layer exports, with the Memory flag added to this signal's
        /// type.
        /// </summary>
        public bool ExportToFile(string fileNameMask)
        {
            // проверяем валидность
            if (fileNameMask.Length == 0)
                return false;
            if (fileNameMask.IndexOf(@"{0}") < 0)
                return false;
            if (this._indexers.Count == 0)
                return false;

            // выполняем эспортирование
            bool success = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                SignalType type = this.Type | SignalType.Memory;
                success &= _indexers[0].ExportToFile(fileNameMask, type);
            }
            return success;
        }
        #endregion


        #region IDataSourceSimple Members

        public ReaderWriterLock Locker { get { return _locker; } }



        public event SignalAbstractEventDelegate OnDataChanged;

        /// <summary>
        /// Returns 0 after Dispose or before any layer exists. Otherwise it returns the base
        /// layer's FullPointsCnt, which SignalLayer declares as the count across all indexers.
        /// </summary>
        public virtual long PointsCnt
        {
            get
            {
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    if (_disposed)
                        return 0;
                    if (_indexers.Count == 0)
                        return 0;
                    return _indexers[0].FullPointsCnt;
                }
            }
        }

        /// <summary>Возвращает доп. информацию по точке</summary>
        public virtual string GetPointAdditionalInfo(long nIndex, bool pointExistInSubSignal)
        {
            return DefaultCommentForMarkers;
        }
        public string DefaultCommentForMarkers = "";
        #endregion

        public event SignalEventDelegate OnFileReadFault;
        public event FileWriteFaultDelegate OnFileWriteFault;
        public event SignalEventDelegate OnFileWriteRestored;

        public bool IsFileReadFault { get { return _fileReadFault; } }
        /// <summary>
        /// True as soon as any layer is locked; an empty layer list gives false. In SignalLayer, a
        /// layer is locked when its storage has trapped a write fault or is in Failed mode.
        /// </summary>
        public bool IsWriteLocked()
        {
            // кидануло происходит тогда, когда писать или невозможно, или же сигнал закрыт на запись,
            // так что внутренняя реакция одинакова.
            foreach (var indexer in _indexers)
                if (indexer.IsWriteLocked())
                    return true;
            return false;
        }

        #region IDisposable Members
        protected bool _disposed = false;
        /// <summary>
        /// Unregistering autosave comes before the layers are disposed, because it needs the base
        /// layer's FileNameMask. Once the list is cleared, PointsCnt returns 0 and AutoSave returns
        /// true without writing.
        /// </summary>
        public virtual void Dispose()
        {
            _disposed = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                if (_registeredForAutoSave)
                {
                    FileMapperCache.Inst.UnregAutoSave(_indexers[0].FileNameMask);
                    _registeredForAutoSave = false;
                }
                foreach (var li in _indexers)
                {
                    li.Dispose();
                }
                _indexers.Clear();
            }
        }

        public bool Disposed { get { return _disposed; } }
        #endregion

        #region IAutoSave Members
        /// <summary>
        /// A zero interval means autosave is off; AutoSaveInterval maps negative values to this.
        /// </summary>
        public static readonly TimeSpan AutoSaveInactive = TimeSpan.Zero;
        private TimeSpan _autoSaveInterval = AutoSaveInactive;

        /// <summary>
        /// Reset by AutoSave, Flush and every page store, so AutoSave waits a full interval after
        /// the most recent of these.
        /// </summary>
        private DateTime _lastAutoSaveTime = DateTime.Now;
        private bool _registeredForAutoSave = false;

        /// <summary>
        /// The signal is registered with FileMapperCache under the base layer's mask only while it
        /// is writable, file-based and has a positive interval. In every other case it is
        /// unregistered. _registeredForAutoSave stops a second registration or removal.
        /// </summary>
        public TimeSpan AutoSaveInterval
        {
            get { return _autoSaveInterval; }
            set
            {
                if (value < TimeSpan.Zero)
                    value = AutoSaveInactive;
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    _autoSaveInterval = value;
                    if (_allowWrite && !this.IsMemoryBased && _autoSaveInterval != AutoSaveInactive && _autoSaveInterval.TotalSeconds > 0)
                    {
                        if (!_registeredForAutoSave)
                        {
                            FileMapperCache.Inst.RegForAutoSave(_indexers[0].FileNameMask, this);
                            _registeredForAutoSave = true;
                        }
                    }
                    else
                    {
                        if (_registeredForAutoSave)
                        {
                            FileMapperCache.Inst.UnregAutoSave(_indexers[0].FileNameMask);
                            _registeredForAutoSave = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when autosave is off or the signal is memory-based. It returns true
        /// without writing when the signal is disposed, has fewer points than the first-store
        /// count, or the interval has not passed; for example, with a 30 s interval and a save 10 s
        /// ago it returns true. Otherwise it stores only the base layer's last page and raises
        /// fault or restored events on a change, as Store does.
        /// </summary>
        public bool AutoSave()
        {
            if (_autoSaveInterval == AutoSaveInactive)
                return false;
            if (this.IsMemoryBased)
                return false;
            bool success;
            bool fileWriteLastFaultState;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                if (_disposed)
                    return true;
                if (this.PointsCnt < _pointCountForFirstStore)
                    return true;
                if (DateTime.Now - _lastAutoSaveTime < _autoSaveInterval)
                    return true;
                _lastAutoSaveTime = DateTime.Now;
                fileWriteLastFaultState = _fileWriteFault;
                success = _indexers[0].AutoStoreLastPage();
                _fileWriteFault = !success;
            }
            if (!success && !fileWriteLastFaultState)
                _RaiseFileWriteFault();
            else if (success && fileWriteLastFaultState)
                _RaiseFileWriteRestored();
            return success;
        }
        /// <summary>
        /// Like AutoSave, but skips the interval and point-count checks, still resets the autosave
        /// timer, and still reports fault-state changes.
        /// </summary>
        public bool Flush()
        {
            if (this.IsMemoryBased)
                return false;
            bool success;
            bool fileWriteLastFaultState;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                _lastAutoSaveTime = DateTime.Now;
                fileWriteLastFaultState = _fileWriteFault;
                success = _indexers[0].AutoStoreLastPage();
                _fileWriteFault = !success;
            }
            if (!success && !fileWriteLastFaultState)
                _RaiseFileWriteFault();
            else if (success && fileWriteLastFaultState)
                _RaiseFileWriteRestored();
            return success;
        }


        public event PageStoredDelegate OnPageStored;
        /// <summary>
        /// A page written by a layer counts as a save, so the autosave timer is reset before the
        /// event is forwarded with this signal as the sender.
        /// </summary>
        protected void _OnFileStorageStorePage(double lastPointTime)
        {
            _lastAutoSaveTime = DateTime.Now;
            if (OnPageStored != null)
                OnPageStored(this, lastPointTime);
        }
        #endregion













        protected void _RaiseDataChanged()
        {
            if (OnDataChanged != null)
                OnDataChanged();
        }
        protected void _RaiseFileReadFault()
        {
            if (OnFileReadFault != null)
                OnFileReadFault(this);
        }
        protected void _RaiseFileWriteFault()
        {
            if (OnFileWriteFault != null)
                OnFileWriteFault(this);
        }
        protected void _RaiseFileWriteRestored()
        {
            if (OnFileWriteRestored != null)
                OnFileWriteRestored(this);
        }

        #region IFileAccessErrorRegistrator Members

        public event delegOnFileAccessError OnFileAccessError;
        /// <summary>
        /// SignalLayer calls this on the object it received as its IFileAccessErrorRegistrator.
        /// Only the exception reaches subscribers; the source layer is dropped.
        /// </summary>
        public virtual void RaiseFileAccessError(ISignalLayer source, Exception ex)
        {
            if (OnFileAccessError != null)
                OnFileAccessError(ex);
        }

        #endregion
    }
}
