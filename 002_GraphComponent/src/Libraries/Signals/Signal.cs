/*
 * Base class for a recorded signal whose samples live in a stack of layers: layer 0 holds the raw
 * points, and each further layer is built on the one below it. InitNewSignal sets up a new signal.
 * InitOpenSignal opens an existing one: it builds the layer stack, reads the stored configuration
 * back from layer 0's header, and then calls the subclass hooks for restore and bounds. Store,
 * AutoSave and Flush push data to files and raise write-fault and write-restored events only when
 * the fault state flips. The layer list is guarded by a recursive reader-writer lock: Clear and
 * Dispose take it for writing, while queries and stores take it for reading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Libraries.Signals
{
    public abstract class Signal<TSignalLayer> : SignalLocalization, ISignal, IAutoSave, IFileAccessErrorRegistrator
        where TSignalLayer : class, ISignalLayer
    {
        public abstract SignalType Type { get; }

        public object Tag { get { return _tag; } set { _tag = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Group { get { return _group; } set { _group = value; } }
        /// <summary>
        /// Returns Name alone when Group is null or empty; otherwise, for example, Name "T1" and
        /// Group "Line A" give "T1 (Line A)".
        /// </summary>
        public string FullName
        {
            get
            {
                if (String.IsNullOrEmpty(Group))
                    return Name;
                else
                    return String.Format("{0} ({1})", Name, Group);
            }
        }
        object _tag = null;
        string _name = null;
        string _group = null;
        /// <summary>
        /// Text returned by GetPointAdditionalInfo unless a subclass overrides that method.
        /// </summary>
        public string DefaultCommentForMarkers = "";

        string _filePathMask = null;
        public string FilePathMask { get { return _filePathMask; } }
        /// <summary>
        /// An empty path mask marks a signal kept only in memory, and InitNewSignal, Store,
        /// AutoSave and Flush branch on it. The mask comes from the constructor and is read through
        /// Length, so it is expected to be non-null.
        /// </summary>
        public bool IsMemoryBased { get { return _filePathMask.Length == 0; } }

        /// <summary>
        /// Collects the files of every layer under a read lock, lowest layer first, and builds a
        /// fresh list on each call.
        /// </summary>
        public List<string> UsedFiles
        {
            get
            {
                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    List<string> files = new List<string>(_indexers.Count);
                    foreach (TSignalLayer indexer in _indexers)
                        files.AddRange(indexer.UsedFiles);
                    return files;
                }
            }
        }

        private LinearTransform _transform = new LinearTransform();
        public LinearTransform Transform { get { return _transform; } set { _transform = value; } }

        /// <summary>
        /// Bounds of the raw data before Transform is applied: time runs along Left and Right,
        /// values along Bottom and Top, as ExtendTimeRange, SensorMin and SensorMax read them.
        /// </summary>
        protected RectD _dataRect = new RectD(0, 0, 0, 0);
        public RectD DataRect
        {
            get
            {
                // Works on a copy so the transform never alters the stored bounds.
                RectD rect = new RectD(_dataRect);
                Transform.RectTransform(ref rect);
                return rect;
            }
        }

        /// <summary>
        /// Widens the stored time span to include time, ignoring NaN and infinite values. With
        /// bounds 0..10, time 15 moves Right to 15 while time 5 changes nothing. Because of the
        /// else-if, one call moves at most one edge.
        /// </summary>
        public void ExtendTimeRange(double time, bool redraw)
        {
            if (Double.IsNaN(time) || Double.IsInfinity(time))
                return;

            if (_dataRect.Left > time)
                _dataRect.Left = time;
            else if (_dataRect.Right < time)
                _dataRect.Right = time;

            if (redraw)
                _RaiseDataChanged();
        }

        /// <summary>
        /// NaN means no sensor limit was given; SensorMin and SensorMax then fall back to the data
        /// bounds.
        /// </summary>
        protected double _sensorMin = Double.NaN, _sensorMax = Double.NaN;
        public double SensorMin
        {
            get
            {
                if (!Double.IsNaN(_sensorMin))
                    return _sensorMin;
                return _dataRect.Bottom;
            }
        }

        public double SensorMax
        {
            get
            {
                if (!Double.IsNaN(_sensorMax))
                    return _sensorMax;
                return _dataRect.Top;
            }
        }

        private double _xAxisAdditionalOffset = 0;
        public double XAxisAdditionalOffset { get { return _xAxisAdditionalOffset; } set { _xAxisAdditionalOffset = value; } }

        /// <summary>
        /// Recursive so that a method holding the lock can call others that take it again, as
        /// AutoSave does through PointsCnt.
        /// </summary>
        internal readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Layer stack: index 0 holds the raw points, and each later entry is created on top of the
        /// entry before it.
        /// </summary>
        protected readonly List<TSignalLayer> _indexers = new List<TSignalLayer>(10);

        /// <summary>
        /// Point count layer 0 must reach before its first store; AutoSave does nothing until
        /// PointsCnt reaches it.
        /// </summary>
        private int _pointCountForFirstStore;
        /// <summary>
        /// Set from the creation or open mode. AutoSaveInterval registers for auto-save only while
        /// this is true, and Store(true) clears it.
        /// </summary>
        private bool _allowWrite = false;

        /// <summary>
        /// Tracks whether FileMapperCache holds a registration keyed by layer 0's mask, so that it
        /// is removed exactly once.
        /// </summary>
        bool _registeredForAutoSave = false;

        protected bool _fileReadFault = false;
        /// <summary>
        /// Last known write result; Store, AutoSave and Flush compare against it so that events are
        /// raised only when the state changes.
        /// </summary>
        protected bool _fileWriteFault = false;
        protected bool _disposed = false;

        /// <summary>
        /// Stores only identity and the path mask; the layer stack is built later by InitNewSignal
        /// or InitOpenSignal. A null group becomes empty, so FullName shows no brackets.
        /// </summary>
        protected Signal(String name, string group, string fileNameMask)
        {
            Name = name;
            Group = group == null ? String.Empty : group;
            _filePathMask = fileNameMask;
        }

        /// <summary>
        /// Called after construction for a brand-new signal. It enables writing and creates layer 0
        /// only; upper layers are not created here.
        /// </summary>
        protected void InitNewSignal(double sensorMin, double sensorMax, int pointsCntForFirstStore)
        {
            _allowWrite = true;
            _sensorMin = sensorMin;
            _sensorMax = sensorMax;

            _pointCountForFirstStore = pointsCntForFirstStore;

            // The limits are compared only when both are given, and the assert runs only in debug
            // builds.
            if (!Double.IsNaN(_sensorMin) && !Double.IsNaN(_sensorMax))
                Debug.Assert(_sensorMin <= _sensorMax);

            TSignalLayer lowLayer;
            bool somePointsWasAutoRestored;
            // A non-empty mask creates a file-backed layer that waits for pointsCntForFirstStore
            // points before its first store. An empty mask creates a memory-only layer with no
            // threshold.
            if (_filePathMask.Length > 0)
                lowLayer = CreateLayer(_filePathMask, default(TSignalLayer), LoadReason.CreateNew,
                    _pointCountForFirstStore, out somePointsWasAutoRestored);
            else
                lowLayer = CreateLayer("", default(TSignalLayer), LoadReason.CreateMemoryBased, 0, out somePointsWasAutoRestored);

            // Page-store notifications reset the auto-save timer and are forwarded as
            // OnPageStored.
            lowLayer.OnPageStored += _OnFileStorageStorePage;
            _indexers.Add(lowLayer);

            // Layer 0 raises this when writing its header, which is how the sensor limits and
            // transform get persisted.
            lowLayer.OnNeedAdditionalInfoForHeader += lowLayer_OnNeedAdditionalInfoForHeader;
        }

        // очищает сигнал, удаляя все записанные данные
        public bool Clear() { return Clear(_sensorMin, _sensorMax, true); }

        // очищает сигнал, удаляя все записанные данные
        public bool Clear(double sensorMin, double sensorMax) { return Clear(sensorMin, sensorMax, true); }

        // очищает сигнал, удаляя все записанные данные
        public bool Clear(bool bSendDataChanged) { return Clear(_sensorMin, _sensorMax, bSendDataChanged); }

        /// <summary>
        /// Очищает сигнал, удаляя все записанные данные
        /// </summary>
        /// <returns>Успешность удаления файлов</returns>
        public virtual bool Clear(double sensorMin, double sensorMax, bool notifyDataChanged)
        {
            // Stays true unless a file of an upper layer could not be deleted.
            bool clearOk = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                // remove all upper indexers
                if (_indexers.Count > 1)
                {
                    // File names are collected before each layer is disposed, and the files are
                    // deleted only after all those layers are disposed.
                    List<string> usedFiles = new List<string>(_indexers.Count + 1);
                    for (int i = 1; i < _indexers.Count; i++)
                    {
                        usedFiles.AddRange(_indexers[i].UsedFiles);
                        _indexers[i].Dispose();
                    }
                    _indexers.RemoveRange(1, _indexers.Count - 1);
                    // do delete files
                    foreach (string fileName in usedFiles)
                    {
                        // A failed delete only lowers the result; the remaining files are still
                        // tried.
                        try { File.Delete(fileName); }
                        catch { clearOk = false; }
                    }
                }

                // clear доступен только если разрушение не идет
                if (_disposed == false)
                    _indexers[0].Clear();

                // Bounds and the read-fault flag are reset, so the emptied signal reports no data
                // until points arrive again.
                _dataRect = new RectD(0, 0, 0, 0);
                _fileReadFault = false;

                _sensorMin = sensorMin;
                _sensorMax = sensorMax;
            }
            // Raised after the lock is released, so handlers can read the signal.
            if (notifyDataChanged)
                _RaiseDataChanged();
            return clearOk;
        }

        /// <summary>
        /// Opens existing files. It builds layer 0 and the upper layers that layer 0 asks for, then
        /// restores settings from the header. It throws FileLoadException if the header or the
        /// bounds cannot be applied.
        /// </summary>
        protected virtual void InitOpenSignal(bool allowTestResume, int pointsCntForFirstStore,
            out bool signalAutomaticallyRestored)
        {
            // Opening for test resume allows further writes; otherwise the signal stays read-only.
            // Sensor limits are reset here and refilled from the header below.
            _allowWrite = allowTestResume;
            _sensorMin = Double.NaN;
            _sensorMax = Double.NaN;

            _pointCountForFirstStore = pointsCntForFirstStore;

            LoadReason reason = allowTestResume ? LoadReason.OpenWrite : LoadReason.OpenRead;

            // create first indexer
            FileMapperCache.Inst.LockPageUnload();
            TSignalLayer lowLayer;
            // Page unloading in the shared cache stays blocked while the stack is built, and the
            // finally block unblocks it even when layer creation throws.
            try
            {
                lowLayer = CreateLayer(_filePathMask, default(TSignalLayer), reason,
                    _pointCountForFirstStore, out signalAutomaticallyRestored);
                lowLayer.OnPageStored += _OnFileStorageStorePage;
                _indexers.Add(lowLayer);

                lowLayer.OnNeedAdditionalInfoForHeader += lowLayer_OnNeedAdditionalInfoForHeader;

                // create other indexers
                int addIndexersCnt = lowLayer.GetNeededIndexersCnt();
                // Each upper layer gets the threshold of the layer below divided by the
                // compression. For example, with compression 20 and 10000 points, the first upper
                // layer gets 500 and the next one 25.
                int PointsCntForCreatingAddInd = _pointCountForFirstStore / (int)(lowLayer.GetIndexCompression());
                TSignalLayer lowestUsedIndexer = lowLayer;
                for (int i = 1; i < addIndexersCnt; i++)
                {
                    try
                    {
                        bool somepointsWasRestored;
                        TSignalLayer indexer = CreateLayer(_filePathMask, lowestUsedIndexer, reason,
                            PointsCntForCreatingAddInd, out somepointsWasRestored);
                        signalAutomaticallyRestored |= somepointsWasRestored;

                        _indexers.Add(indexer);
                        lowestUsedIndexer = indexer;
                        PointsCntForCreatingAddInd /= (int)lowestUsedIndexer.GetIndexCompression();
                    }
                    catch (Exception)
                    {
                        // An upper layer that cannot be created ends the loop and marks the signal
                        // as restored, so RestoreIndexersRecursive is called below.
                        signalAutomaticallyRestored = true;
                        break;
                    }
                }
            }
            finally
            {
                FileMapperCache.Inst.UnlockPageUnload();
            }

            // apply header
            int ptr = 0;
            // The header must parse and be consumed exactly. A version 2 block of 33 bytes leaves
            // ptr at 33, and any extra trailing byte fails the load.
            if (ApplyStoredConfig(lowLayer.HeaderData, ref ptr) == false || ptr != lowLayer.HeaderData.Length)
                throw new FileLoadException(
                    String.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), Name));

            // see if signal was automatically restored
            if (signalAutomaticallyRestored)
                RestoreIndexersRecursive();

            VerifyThatAutoRestoreModeEnded();

            // вычисляем dataBbox
            if (UpdateBoundsInfo() == false)
                throw new FileLoadException(
                    String.Format(FileMapperCache.localiz_Err_LoadSignalFail.GetTranslation(), Name));
        }

        /// <summary>
        /// Layer factory: previousIndexer is the default value for layer 0 and the layer below for
        /// upper layers.
        /// </summary>
        protected abstract TSignalLayer CreateLayer(string fileNameMask, TSignalLayer previousIndexer, LoadReason reason,
            int pointsCntBeforeFirstStore, out bool somePointsWasAutoRestored);
        protected abstract void RestoreIndexersRecursive();
        protected abstract void VerifyThatAutoRestoreModeEnded();
        protected abstract bool UpdateBoundsInfo();

        /// <summary>
        /// Appends the configuration block: version byte 2, then sensor min and max, the transform
        /// multiplier and offset, and the X-axis offset, in the order ApplyStoredConfig reads them.
        /// </summary>
        protected virtual void lowLayer_OnNeedAdditionalInfoForHeader(List<byte> exInfo)
        {
            exInfo.Add((byte)2);
            
            exInfo.AddRange(BitConverter.GetBytes(_sensorMin));
            exInfo.AddRange(BitConverter.GetBytes(_sensorMax));

            exInfo.AddRange(BitConverter.GetBytes(Transform.Multiplier));
            exInfo.AddRange(BitConverter.GetBytes(Transform.Offset));

            exInfo.AddRange(BitConverter.GetBytes(XAxisAdditionalOffset));
        }

        /// <summary>
        /// Reads the block starting at readPtr and advances readPtr past it. Versions 1 and 2 are
        /// accepted; version 1 has no X-axis offset, which is then set to 0. It returns false on an
        /// unknown version, short data or invalid values, and fields read before a failed check
        /// stay applied.
        /// </summary>
        protected virtual bool ApplyStoredConfig(byte[] storedExData, ref int readPtr)
        {
            // Both sizes include the version byte: 25 bytes for version 1 and 33 bytes for version
            // 2.
            const int v1Size = 1 + 8 + 8 + 4 + 4;
            const int v2Size = 1 + 8 + 8 + 4 + 4 + 8;
            // An empty block counts as a valid header without configuration: no sensor limits and
            // a multiplier of 1 with offset 0.
            if (storedExData.Length - readPtr == 0)
            {
                _sensorMin = _sensorMax = Double.NaN;
                Transform.Multiplier = 1;
                Transform.Offset = 0;
                return true;
            }
            byte configVer = storedExData[readPtr++];
            if (configVer == 0 || configVer > 2)
                return false;
            if ((configVer == 1) && (storedExData.Length - readPtr < v1Size - 1))
                return false;
            if ((configVer == 2) && (storedExData.Length - readPtr < v2Size - 1))
                return false;

            _sensorMin = BitConverter.ToDouble(storedExData, readPtr); readPtr += 8;
            _sensorMax = BitConverter.ToDouble(storedExData, readPtr); readPtr += 8;

            bool verified = true;
            // Passes when both limits are NaN. If only one is NaN, the comparison is false and the
            // header is rejected.
            if (!Double.IsNaN(_sensorMin) || !Double.IsNaN(_sensorMax))
                verified &= _sensorMin <= _sensorMax;

            // The multiplier and offset are read as 4-byte floats.
            Transform.Multiplier = BitConverter.ToSingle(storedExData, readPtr); readPtr += 4;
            Transform.Offset = BitConverter.ToSingle(storedExData, readPtr); readPtr += 4;

            if (configVer < 2)
                XAxisAdditionalOffset = 0;
            else
            {
                XAxisAdditionalOffset = BitConverter.ToDouble(storedExData, readPtr); readPtr += 8;
            }
            // The transform values and the X-axis offset must all be finite.
            verified &= !Single.IsNaN(Transform.Multiplier) && !Single.IsInfinity(Transform.Multiplier) &&
                !Single.IsNaN(Transform.Offset) && !Single.IsInfinity(Transform.Offset) &&
                !Double.IsNaN(XAxisAdditionalOffset) && !Double.IsInfinity(XAxisAdditionalOffset);

            return verified;
        }

        /// <summary>
        /// Writes every layer to its files under a read lock; setReadonly also ends auto-save
        /// registration and further writing. Returns false for a memory-only signal.
        /// </summary>
        public bool Store(bool setReadonly)
        {
            if (IsMemoryBased)
                return false;

            bool storeOk = true;
            bool faultBeforeStore;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                FileMapperCache.Inst.LockPageUnload();
                faultBeforeStore = _fileWriteFault;

                foreach (var indexer in _indexers)
                {
                    // Every layer is stored even after one fails, because &= keeps false once it
                    // is set.
                    storeOk &= indexer.Store(setReadonly);
                }

                _fileWriteFault = !storeOk;
                FileMapperCache.Inst.UnlockPageUnload();

                if (setReadonly && _registeredForAutoSave)
                {
                    FileMapperCache.Inst.UnregAutoSave(_indexers[0].FileNameMask);
                    _registeredForAutoSave = false;
                }

                if (setReadonly)
                    _allowWrite = false;
            }

            // Events fire outside the lock and only on a change of state: the first failure raises
            // a write fault, and the first success after a failure raises a restore.
            if (!storeOk && !faultBeforeStore)
                _RaiseFileWriteFault();
            else if (storeOk && faultBeforeStore)
                _RaiseFileWriteRestored();

            return storeOk;
        }

        /// <summary>
        /// Writes layer 0 to a new set of files, passing the signal's type with SignalType.Memory
        /// added. The mask must contain the file-number placeholder {0}; otherwise nothing is
        /// written and false is returned.
        /// </summary>
        public bool ExportToFile(string fileNameMask)
        {
            if (fileNameMask.Length == 0 || fileNameMask.IndexOf("{0}", StringComparison.Ordinal) < 0)
                return false;

            if (_indexers.Count == 0)
                return false;
            bool storeOk = true;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                SignalType type = Type | SignalType.Memory;
                storeOk &= _indexers[0].ExportToFile(fileNameMask, type);
            }

            return storeOk;
        }

        public ReaderWriterLockSlim Locker { get { return _locker; } }

        public event SignalAbstractEventDelegate OnDataChanged;

        /// <summary>
        /// Считывает боундинги из нулевого индексера.
        /// </summary>
        public void GetDataRange(out RectD dataRange, out RectD sensorRange)
        {
            // With no points, dataRange is null, and sensorRange exists only when both sensor
            // limits are valid; it then spans the stored time bounds without the X-axis offset.
            // With points, both ranges share the shifted time span: for example, data from 0 to 10
            // with offset 5 gives 5 to 15. In that case sensorRange falls back to the data values
            // for any missing limit.
            try
            {
                _locker.EnterReadLock();
                if (PointsCnt == 0)
                {
                    dataRange = null;

                    if (Check.Valid(_sensorMin) && Check.Valid(_sensorMax))
                    {
                        sensorRange = new RectD(_dataRect.Left, _dataRect.Right, _sensorMin, _sensorMax);
                    }
                    else
                    {
                        sensorRange = null;
                    }
                }
                else
                {
                    dataRange = new RectD(_dataRect);
                    dataRange.Left += XAxisAdditionalOffset;
                    dataRange.Right += XAxisAdditionalOffset;

                    sensorRange = new RectD(
                        dataRange.Left, dataRange.Right,
                        Check.Valid(_sensorMin) ? _sensorMin : dataRange.Bottom,
                        Check.Valid(_sensorMax) ? _sensorMax : dataRange.Top);
                }
                
                // Both ranges then pass through Transform, unless it is empty.
                if (!Transform.IsEmpty())
                {
                    if (dataRange != null)
                    {
                        Transform.RectTransform(ref dataRange);
                    }

                    if (sensorRange != null)
                    {
                        Transform.RectTransform(ref sensorRange);
                    }
                }
            }
            finally
            {
                _locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Point count of layer 0; it is zero once the signal is disposed or while no layer exists.
        /// </summary>
        public virtual long PointsCnt
        {
            get
            {
                try
                {
                    _locker.EnterReadLock();
                    if (_disposed)
                        return 0;
                    if (_indexers.Count == 0)
                        return 0;
                    else
                        return _indexers[0].FullPointsCnt;
                }
                finally
                {
                    _locker.ExitReadLock();
                }
            }
        }

        public virtual string GetPointAdditionalInfo(long nIndex)
        {
            return DefaultCommentForMarkers;
        }

        public abstract AddSamplesResult ImportFromFile(string sourcePathAndFileMask, bool allowEmptyFile,
            OnRestoreProgressUpdate restoreProgressUpdate, out string logLine);
        public abstract AddSamplesResult AppendFromFile(string sourcePathAndFileMask,
            OnRestoreProgressUpdate restoreProgressUpdate, out string logLine);

        public event SignalEventDelegate OnFileReadFault;
        public event FileWriteFaultDelegate OnFileWriteFault;
        public event SignalEventDelegate OnFileWriteRestored;

        public bool IsFileReadFault { get { return _fileReadFault; } }

        /// <summary>
        /// True when any layer has trapped a write fault or its storage is in the failed mode.
        /// </summary>
        public bool IsWriteLocked()
        {
            foreach (var indexer in _indexers)
                if (indexer.IsWriteLocked())
                    return true;
            return false;
        }

        /// <summary>
        /// Sets the disposed flag before waiting for the write lock, so PointsCnt and AutoSave see
        /// it from then on. It then drops the auto-save registration and disposes every layer.
        /// </summary>
        public virtual void Dispose()
        {
            _disposed = true;
            // фактическое разрушение сигнала
            using (new SetLockRW(_locker, SetLockRW.Access.Write))
            {
                if (_registeredForAutoSave)
                {
                    FileMapperCache.Inst.UnregAutoSave(_indexers[0].FileNameMask);
                    _registeredForAutoSave = false;
                }

                foreach (var indexer in _indexers)
                    indexer.Dispose();
                _indexers.Clear();
            }
        }
        public bool Disposed { get { return _disposed; } }

        /// <summary>
        /// A zero interval means auto-save is off.
        /// </summary>
        public static TimeSpan AutoSaveInactive { get { return TimeSpan.Zero; } }
        TimeSpan _autoSaveInterval = AutoSaveInactive;
        /// <summary>
        /// Reset on each auto-save, flush and stored page; AutoSave measures its interval from this
        /// time.
        /// </summary>
        DateTime _lastAutoSaveTime = DateTime.Now;

        /// <summary>
        /// Время автоматического сохранения не сохранённых данных при
        /// вызове SignalManager.Inst.AutoSave. Если TimeSpan.Zero - автосохранение
        /// выключено. Не вызывает автосохранение при вызове этой функции.
        /// Если записаны еще не все точки, записи в файл не производится.
        /// При Dispose автосохранение автоматически происходит в любом случае.
        /// Автосохранение выключено по умолчанию. Имеет смысл только для сигналов,
        /// открытых в режиме on-the-fly запись.
        /// </summary>
        public TimeSpan AutoSaveInterval
        {
            get { return _autoSaveInterval; }
            set
            {
                // Negative values are treated as off.
                if (value < TimeSpan.Zero)
                    value = AutoSaveInactive;

                using (new SetLockRW(_locker, SetLockRW.Access.Read))
                {
                    _autoSaveInterval = value;
                    // Registers with FileMapperCache only for writable, file-backed signals with a
                    // positive interval; any other setting removes an existing registration.
                    if (_allowWrite && !IsMemoryBased && _autoSaveInterval != AutoSaveInactive
                        && _autoSaveInterval.TotalSeconds > 0)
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
        /// Saves layer 0's last page once the interval since the last save has passed. Returns
        /// false when auto-save is off or the signal is memory-only, and true for every skip that
        /// is not a fault.
        /// </summary>
        public bool AutoSave()
        {
            if (_autoSaveInterval == AutoSaveInactive)
                return false;
            if (IsMemoryBased)
                return false; // nothing to save

            bool faultBeforeStore, storeOk;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                if (_disposed)
                    return true; // запись отменена

                // Nothing is written before the first-store threshold is reached; for example, a
                // threshold of 1000 with 400 points returns true without saving.
                if (PointsCnt < _pointCountForFirstStore)
                    return true; // ничего не сделано, но это не fault

                if ((DateTime.Now - _lastAutoSaveTime) < _autoSaveInterval)
                    return true; // ничего не сделано, но это не fault

                _lastAutoSaveTime = DateTime.Now;

                faultBeforeStore = _fileWriteFault;
                storeOk = _indexers[0].AutoStoreLastPage();
                _fileWriteFault = !storeOk;
            }

            if (!storeOk && !faultBeforeStore)
                _RaiseFileWriteFault();
            else if (storeOk && faultBeforeStore)
                _RaiseFileWriteRestored();

            return storeOk;
        }

        /// <summary>
        /// Перебрасывает все не сохраненные данные из памяти в файл.
        /// Полезно вызывать, если автоматическое сохранение выключено.
        /// </summary>
        public bool Flush()
        {
            // Performs the same store as AutoSave but ignores the interval, the threshold and the
            // disposed state, and it restarts the auto-save timer.
            if (IsMemoryBased)
                return false;

            bool faultBeforeStore, storeOk;
            using (new SetLockRW(_locker, SetLockRW.Access.Read))
            {
                _lastAutoSaveTime = DateTime.Now;

                faultBeforeStore = _fileWriteFault;
                storeOk = _indexers[0].AutoStoreLastPage();
                _fileWriteFault = !storeOk;
            }

            if (!storeOk && !faultBeforeStore)
                _RaiseFileWriteFault();
            else if (storeOk && faultBeforeStore)
                _RaiseFileWriteRestored();

            return storeOk;
        }

        public event PageStoredDelegate OnPageStored;
		
        /// <summary>
        /// Any page written by layer 0 counts as a save, which pushes back the next auto-save.
        /// </summary>
        protected virtual void _OnFileStorageStorePage(double lastPointTime)
        {
            _lastAutoSaveTime = DateTime.Now;
            if (OnPageStored != null)
                OnPageStored(this, lastPointTime);
        }

        protected void _RaiseDataChanged()
        {
            if (OnDataChanged != null)
                OnDataChanged();
        }
        protected void _RaiseFileReadFault()
        { if (OnFileReadFault != null) OnFileReadFault(this); }
        protected void _RaiseFileWriteFault()
        { if (OnFileWriteFault != null) OnFileWriteFault(this); }

        protected void _RaiseFileWriteRestored()
        { if (OnFileWriteRestored != null) OnFileWriteRestored(this); }

        #region IDataSourceGraph Members

        public event delegOnFileAccessError OnFileAccessError;

        /// <summary>
        /// The source layer is not passed on; handlers receive only the exception.
        /// </summary>
        public virtual void RaiseFileAccessError(ISignalLayer source, Exception ex)
        {
            if (OnFileAccessError != null) OnFileAccessError(ex);
        }

        #endregion

        public abstract double GetPointTime(long nIndex, bool assumeOptimizedLockCall);

        public abstract long FindPointByX(double x);

        #region Graph methods
        public abstract bool GetGraphData(IAxis xAxis, ref GraphSample[] data, AbortFlag asyncAbort);
        #endregion

        #region Table methods
        public abstract bool GetTableData(long index, int count, ref DataSample[] data);
        #endregion
    }
}
